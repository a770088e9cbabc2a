/*
 * Integration tests that build the whole server container on a fresh temporary folder to check
 * four things: merging a device timeline into the owner's server tag timeline, timeline error
 * messages, per-key update locks with a timeout, and which users the current user may see. Each
 * test gets its own provider from Start and adds users through the user database. Calls that need
 * a user run inside a scope opened by As, so authorization reads that user and exactly the token
 * operations given. Timeline fixtures are written as raw SQL after the timeline service has been
 * used once.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelinesAndTeamsTests
{
    /// <summary>
    /// The inserted period strings use this date, so expected periods built with Day.AddHours match
    /// what is read back.
    /// </summary>
    private static readonly DateTime Day = new(2024, 3, 1);

    private static IServiceProvider Start(params string[] args)
    {
        // A new GUID-named folder per call keeps tests from sharing a database; extra args such as
        // --MultitenancyEnabled=true come after the data and log folders.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        return AutofacConfiguratorFactory.Create(
            new GlobalAppSettings(["--DataDir=" + Path.Combine(dir, "Data"), "--LogsDir=" + Path.Combine(dir, "Logs"), .. args]),
            new ServerStartupArguments()).Configure();
    }

    /// <summary>
    /// The token holds exactly the operations passed, and an empty array gives none; the scope
    /// lasts until the returned handle is disposed, which is why callers wrap it in using.
    /// </summary>
    private static IDisposable As(IServiceProvider services, ServerUser user, params Operation[] operations) =>
        services.GetRequiredService<IUserContextScopeFactory>()
            .Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId)));

    /// <summary>
    /// Users are saved one by one as u0, u1, …, so index i in the result is "user i" in the test
    /// comments, and each id comes from the saved record.
    /// </summary>
    private static async Task<ServerUser[]> AddUsersAsync(IServiceProvider services, int count)
    {
        var database = services.GetRequiredService<IUserDatabase>();
        var users = new List<ServerUser>();
        for (var i = 0; i < count; i++)
        {
            users.Add(await database.SaveAsync(ServerUser.CreateNew(UserType.ManicTime, "u" + i, "u" + i, "User " + i)));
        }

        return users.ToArray();
    }

    // Owner 0 has the server tag timeline "server" (9-10 a) and the device timeline "device"
    // (9:30-10:30 b, overlapping; 11-12 c, new); owner 1 has only "other"; "broken" holds a period that cannot be read.
    private static async Task<(IServiceProvider Services, ServerUser[] Users)> StartWithTimelinesAsync()
    {
        var services = Start();
        var users = await AddUsersAsync(services, 2);
        // The timeline service is used once before the raw inserts below, which write into its
        // tables; the result is discarded.
        await services.GetRequiredService<ITimelineService>().GetTimelinesAsync(default);
        // 'broken' stores the text 'x' as start and end, which later surfaces as a FormatException
        // when the merge reads it.
        await services.GetRequiredService<SqliteDatabase>().ExecuteAsync("SELECT 1",
            "INSERT INTO Timelines VALUES ('server', $u0, 'Tags', NULL), ('device', $u0, 'Tags', 'PC'), ('other', $u1, 'Tags', 'PC'), ('broken', $u0, 'Tags', 'PC');" +
            "INSERT INTO TagPeriods VALUES ('server', '2024-03-01 09:00:00', '2024-03-01 10:00:00', 'a'), ('device', '2024-03-01 09:30:00', '2024-03-01 10:30:00', 'b')," +
            " ('device', '2024-03-01 11:00:00', '2024-03-01 12:00:00', 'c'), ('broken', 'x', 'x', 'd');",
            default, ("$u0", users[0].UserId), ("$u1", users[1].UserId));
        return (services, users);
    }

    [Fact]
    public async Task Merge_ImportsOnlyMissingPeriodsAndDeletesSource()
    {
        var (services, users) = await StartWithTimelinesAsync();
        var timelines = services.GetRequiredService<ITimelineService>();

        using (As(services, users[1], Operation.EditTimelines))
        {
            // The caller is user 1 holding EditTimelines, yet the merge goes into the server
            // timeline of user 0, who owns "device".
            await services.GetRequiredService<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("device", default);
        }

        // Period b (9:30–10:30) overlaps a (9–10) and is dropped, while c (11–12) is imported, so
        // server ends with a and c; ordering by start makes the check independent of storage
        // order.
        Assert.Equal(
            [new TagPeriod(Day.AddHours(9), Day.AddHours(10), "a"), new TagPeriod(Day.AddHours(11), Day.AddHours(12), "c")],
            (await timelines.GetTagPeriodsAsync("server", default)).OrderBy(x => x.StartTime));
        Assert.Null(await timelines.GetTimelineAsync("device", default));
    }

    [Theory]
    [InlineData("nope", false, typeof(UnauthorizedAccessException))]
    [InlineData("nope", true, typeof(NotFoundException))]
    [InlineData("other", true, typeof(OperationValidationException))]
    [InlineData("server", true, typeof(OperationValidationException))]
    [InlineData("broken", true, typeof(FormatException))]
    public async Task Merge_RefusesAndKeepsTimelines(string key, bool mayEdit, Type expected)
    {
        var (services, users) = await StartWithTimelinesAsync();
        var timelines = services.GetRequiredService<ITimelineService>();

        using (As(services, users[0], mayEdit ? [Operation.EditTimelines] : []))
        {
            // The first two rows show the order of checks: without EditTimelines even the unknown
            // key "nope" fails authorization, and only with it does it become NotFoundException.
            await Assert.ThrowsAsync(expected,
                () => services.GetRequiredService<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, default));
        }

        // Whatever the refusal, all four timelines remain and server still holds only a, so
        // nothing is half applied.
        Assert.Equal(4, (await timelines.GetTimelinesAsync(default)).Length);
        Assert.Single(await timelines.GetTagPeriodsAsync("server", default));
    }

    [Fact]
    public async Task TimelineErrorMessage_NamesTimelineOwnerDeviceAndSchema()
    {
        var (services, _) = await StartWithTimelinesAsync();
        var errorHelper = services.GetRequiredService<ErrorHelper>();
        var error = new Exception("boom");

        // The prefix gives key, owner name, device and schema separated by commas; for an unknown
        // key only the key appears.
        Assert.StartsWith("Error on timeline device, User 0, PC, Tags. ", await errorHelper.CreateTimelineErrorMessageAsync(error, "device", default));
        Assert.StartsWith("Error on timeline nope. ", await errorHelper.CreateTimelineErrorMessageAsync(error, "nope", default));
    }

    [Fact]
    public async Task TimelineLock_GivesUpAfterTimeoutForItsKeyOnly()
    {
        var locks = Start().GetRequiredService<TimelineLockService>();
        var timeout = TimeSpan.FromMilliseconds(100);

        var held = await locks.LockTimelineForUpdateAsync("a", timeout, default);
        // While "a" is held, a second request waits the 100 ms timeout and throws, but "b" is
        // taken at once, and "a" is free again once the first handle is disposed.
        await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("a", timeout, default));
        (await locks.LockTimelineForUpdateAsync("b", timeout, default)).Dispose();
        held.Dispose();
        (await locks.LockTimelineForUpdateAsync("a", timeout, default)).Dispose();
    }

    // Users 0-3: team 1 is 0 (holding ViewUsers) and 1; team 2 is 1 (holding EditTimelines) and 2; 3 is in no team.
    [Theory]
    [InlineData(0, true, false, null, new[] { 0, 1, 2, 3 })]
    [InlineData(0, false, false, null, new[] { 0, 1 })]
    [InlineData(0, false, false, new[] { 1, 2 }, new[] { 1 })]
    [InlineData(0, false, false, new int[0], new int[0])]
    [InlineData(1, false, false, null, new[] { 1 })]
    [InlineData(3, false, false, null, new[] { 3 })]
    [InlineData(0, true, true, null, new[] { 0 })]
    public async Task VisibleUsers_FollowTokenTeamsAndMultitenancy(int user, bool viewUsers, bool multitenancy, int[]? asked, int[] expected)
    {
        // Rows traced: with token ViewUsers user 0 sees all four; without it user 0 sees team 1
        // (0, 1) through its team ViewUsers; asking for 1 and 2 narrows that to 1; an empty
        // request gives nothing, null means no filter; user 1's EditTimelines in team 2 shows only
        // itself, as user 3 sees only itself; with multitenancy even token ViewUsers shows only
        // user 0.
        var services = Start(multitenancy ? ["--MultitenancyEnabled=true"] : []);
        var users = await AddUsersAsync(services, 4);
        var teams = services.GetRequiredService<TeamDatabase>();
        // Member operations are held per team, so user 0's ViewUsers covers team 1 only.
        await teams.SaveAsync(new ServerTeam(1, [new(users[0].UserId, [Operation.ViewUsers]), new(users[1].UserId, [])]), default);
        await teams.SaveAsync(new ServerTeam(2, [new(users[1].UserId, [Operation.EditTimelines]), new(users[2].UserId, [])]), default);

        using (As(services, users[user], viewUsers ? [Operation.ViewUsers] : []))
        {
            var visible = await services.GetRequiredService<VisibleUsersChecker>()
                .GetUsersVisibleToCurrentUserAsync(asked?.Select(x => users[x].UserId).ToArray());
            // Ids are ordered before comparing because the order the checker returns users in is
            // not asserted.
            Assert.Equal(expected.Select(x => users[x].UserId), visible.Select(x => x.UserId).Order());
        }
    }
}
