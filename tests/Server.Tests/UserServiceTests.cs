/*
 * Tests of the user service against the real server container on a per-test temporary folder.
 * Start can be called again to rebuild the container over the same files, acting as a restart, so
 * most assertions read what was persisted. The tests cover invitation and the licence limit,
 * locking and unlocking, password resets, email change, creating users from other sources,
 * deletion with recovery after a failed step, duplicate usernames and allowed operations. Secrets
 * are checked by decrypting the stored values with TripleDesCipher, whose key and IV are set once
 * per class.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Jobs;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public sealed class UserServiceTests : IDisposable
{
    /// <summary>
    /// One real temporary folder per test instance; Dispose removes it with everything the
    /// containers wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Each Start replaces this provider, and Users and Database resolve from it on every access,
    /// so they always follow the latest container.
    /// </summary>
    private IServiceProvider _services;

    static UserServiceTests()
    {
        // Runs once before any test in the class, so the cipher the tests decrypt with has a key
        // and IV.
        CipherSetup.InitializeKey();
        CipherSetup.InitializeIv();
    }

    public UserServiceTests() => _services = Start();

    private UserService Users => _services.GetRequiredService<UserService>();

    private IUserDatabase Database => _services.GetRequiredService<IUserDatabase>();

    public void Dispose()
    {
        // Pooled SQLite connections are released first, since open handles can keep the database
        // files in use and make the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    // The container as the start builds it, on this test's data folder; called again, it is a restart.
    private IServiceProvider Start(params string[] args) => _services = AutofacConfiguratorFactory.Create(
        new GlobalAppSettings(["--DataDir=" + Path.Combine(_dir, "Data"), "--LogsDir=" + Path.Combine(_dir, "Logs"), .. args]),
        new ServerStartupArguments()).Configure();

    /// <summary>
    /// Includes users marked as deleted, and Single throws unless exactly one row matches the id.
    /// </summary>
    private async Task<ServerUser> StoredAsync(int userId) =>
        (await Database.GetAsync(UserDatabaseQuery.All.WithUserIds(userId) with { IncludeMarkedAsDeleted = true })).Single();

    /// <summary>
    /// An invited user is stored locked under the given lock secret; CreateUserSource treats the
    /// email as the username.
    /// </summary>
    private Task<ServerUser> InviteAsync(string email, string lockSecret = "lock") =>
        Users.CreateUserAsync(Users.CreateUserSource(email, lockSecret: lockSecret), default);

    private async Task<ServerUser> InviteAndUnlockAsync(string email)
    {
        await InviteAsync(email);
        // Unlocking needs the invite's lock secret "lock"; it sets password "pw", token "token"
        // and cookie secret "cookie", and the ! relies on a matching secret returning a user.
        return (await Users.UnlockUserAsync(Users.CreateUserSource(email, password: "pw", token: "token", cookieSecret: "cookie", lockSecret: "lock")))!;
    }

    /// <summary>
    /// The SID suffix is what identifies a Windows user here; the same suffix with another username
    /// is treated as the same user.
    /// </summary>
    private static WindowsUser Windows(string sid, string username) => new("S-1-5-21-" + sid, username);

    [Fact]
    public async Task CreateUser_StoresTheInvitedUserWithItsLockSecretEncrypted()
    {
        var ann = await InviteAsync("Ann@example.com", "secret-a");
        await InviteAsync("bob@example.com", "secret-b");
        // Restart before reading, so the checks see stored data rather than anything held in
        // memory.
        Start();

        var stored = (await Database.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTime, "ann@example.com"))).Single();
        Assert.Equal((ann.UserId, "Ann@example.com", "Ann@example.com"), (stored.UserId, stored.Username, stored.Name));
        Assert.NotEqual("secret-a", stored.LockSecret);
        // The lock secret is stored encrypted and decrypts back to the value given at invitation.
        Assert.Equal("secret-a", TripleDesCipher.Decrypt(stored.LockSecret!));
        Assert.Equal(2, (await Database.GetAllUsersAsync()).Length);
    }

    [Theory]
    [InlineData("not-an-email", "lock")]
    [InlineData("Ann <ann@example.com>", "lock")]
    [InlineData("ann@example.com", null)]
    [InlineData("ann@example.com", "")]
    public async Task CreateUser_RefusesAUsernameThatIsNoEmailOrAMissingLockSecret(string username, string? lockSecret)
    {
        // Each row throws ArgumentException and stores nothing: a value that is not a bare
        // address, including the display-name form, or a null or empty lock secret.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Users.CreateUserSource(username, lockSecret: lockSecret), default));
        Assert.Empty(await Database.GetAllUsersAsync());
    }

    [Fact]
    public async Task LicenceLimit_UsersMadeOnceItIsReachedAreStoredArchived_AndArchivedUsersDoNotCount()
    {
        var active = 0;
        // Invites until the licence is full, capped at 100 tries; InRange 1..99 proves the limit
        // was reached inside the loop.
        for (; active < 100 && await Users.IsFullyLicensedAsync(); active++)
        {
            Assert.False((await InviteAsync($"user{active}@example.com")).Archived);
        }

        Assert.InRange(active, 1, 99);
        // Past the limit, invited and Windows users are still created, but archived.
        Assert.True((await InviteAsync("over@example.com")).Archived);
        Assert.True((await Users.GetOrCreateUserAsync(Windows("9", @"DOM\over"), default)).ServerUser.Archived);
        Assert.False(await Users.IsFullyLicensedAsync());
        // Archiving any one active user frees a seat, so archived users do not count toward the
        // licence.
        await Database.SaveAsync((await Database.GetAllUsersAsync())[0].Archive());
        Assert.True(await Users.IsFullyLicensedAsync());
    }

    [Fact]
    public async Task UnlockUser_WithTheMatchingLockSecretOnly_ThenLockUserLocksAgain()
    {
        var ann = await InviteAsync("ann@example.com", "secret-a");
        var bob = await InviteAsync("bob@example.com", "secret-b");

        // Ann with Bob's secret gives null; the next call shows the email match ignores case.
        Assert.Null(await Users.UnlockUserAsync(Users.CreateUserSource("ann@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "secret-b")));
        Assert.NotNull(await Users.UnlockUserAsync(Users.CreateUserSource("ANN@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "secret-a")));
        Start();

        var stored = await StoredAsync(ann.UserId);
        // After unlocking, the lock secret is cleared, the password is stored as a hash, and token
        // and cookie secret are stored encrypted; Bob stays locked.
        Assert.Null(stored.LockSecret);
        Assert.True(_services.GetRequiredService<PasswordHasher>().VerifyPassword(stored.Password!, "pw"));
        Assert.Equal(("t", "c"), (TripleDesCipher.Decrypt(stored.Token!), TripleDesCipher.Decrypt(stored.CookieSecret!)));
        Assert.NotNull((await StoredAsync(bob.UserId)).LockSecret);

        // Locking again stores the new lock secret encrypted.
        await Users.LockUserAsync(Users.CreateUserSource("ann@example.com", lockSecret: "again"));
        Assert.Equal("again", TripleDesCipher.Decrypt((await StoredAsync(ann.UserId)).LockSecret!));
    }

    [Fact]
    public async Task PasswordReset_NeedsTheStoredSecret_WhileTheHardResetDoesNot()
    {
        var ann = await InviteAndUnlockAsync("ann@example.com");
        var bob = await InviteAndUnlockAsync("bob@example.com");
        await InviteAsync("locked@example.com");
        var hasher = _services.GetRequiredService<PasswordHasher>();

        // A still-locked user gets null, and an unlocked user with no reset secret throws
        // ArgumentException.
        Assert.Null(await Users.ForgetPasswordAsync(new ManicTimeUser("locked@example.com", passwordResetSecret: "r"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync(new ManicTimeUser("ann@example.com"), default));
        await Users.ForgetPasswordAsync(new ManicTimeUser("ann@example.com", passwordResetSecret: "reset"), default);
        var forgotten = await StoredAsync(ann.UserId);
        Assert.Equal("reset", TripleDesCipher.Decrypt(forgotten.PasswordResetSecret!));
        // The reset date is set to the current local time.
        Assert.InRange(forgotten.PasswordResetDate!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);

        // A wrong reset secret returns null and changes nothing; the right one sets the new
        // password and clears secret and date.
        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser("ann@example.com", null, "new", "t2", "c2", passwordResetSecret: "wrong"), default));
        await Users.ResetPasswordAsync(new ManicTimeUser("ann@example.com", null, "new", "t2", "c2", passwordResetSecret: "reset"), default);
        // The hard reset takes no reset secret at all.
        await Users.ResetPasswordHardAsync(new ManicTimeUser("bob@example.com", null, "hard", "t3", "c3"), default);
        Start();

        var reset = await StoredAsync(ann.UserId);
        Assert.True(hasher.VerifyPassword(reset.Password!, "new"));
        Assert.Equal((null, null), (reset.PasswordResetSecret, reset.PasswordResetDate));
        Assert.True(hasher.VerifyPassword((await StoredAsync(bob.UserId)).Password!, "hard"));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_ClearsOnlyResetsOlderThanADay()
    {
        var old = await InviteAndUnlockAsync("old@example.com");
        var recent = await InviteAndUnlockAsync("recent@example.com");
        // 24 h 1 min and 23 h back fall on either side of the one-day limit.
        await Database.SaveAsync(old.ForgetPassword("x", DateTime.Now.AddHours(-24).AddMinutes(-1)));
        await Database.SaveAsync(recent.ForgetPassword("y", DateTime.Now.AddHours(-23)));

        await Users.RemoveAllExpiredPasswordResetsAsync();

        Assert.Null((await StoredAsync(old.UserId)).PasswordResetSecret);
        // The plain "y" shows that ForgetPassword on the user object stores the secret as given,
        // unlike ForgetPasswordAsync above, which stored it encrypted.
        Assert.Equal("y", (await StoredAsync(recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task ChangeUserEmail_MakesTheEmailUsernameAndKey_AndForcesNewSecrets()
    {
        var ann = await InviteAndUnlockAsync("ann@example.com");
        var bob = await InviteAndUnlockAsync("bob@example.com");
        var windows = (await Users.GetOrCreateUserAsync(Windows("1", @"DOM\w"), default)).ServerUser;

        // Username takes the email as given and UserKey its lowercase form; the password is kept
        // but the token is replaced.
        await Users.ChangeUserEmailAsync(ann.UserId, "New@example.com", default);
        Start();

        var changed = await StoredAsync(ann.UserId);
        Assert.Equal(("New@example.com", "new@example.com", ann.Password), (changed.Username, changed.UserKey, changed.Password));
        Assert.NotEqual("token", TripleDesCipher.Decrypt(changed.Token!));
        Assert.Equal("bob@example.com", (await StoredAsync(bob.UserId)).Username);
        // An unknown id throws NotFoundException, while an existing Windows user throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(999, "x@example.com", default));
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.ChangeUserEmailAsync(windows.UserId, "x@example.com", default));
    }

    [Fact]
    public async Task GetOrCreateUser_CreatesOtherSourcesOnFirstSight_KeepsTheUsernameInStep_AndNeverCreatesOwnAccounts()
    {
        var first = await Users.GetOrCreateUserAsync(Windows("1", @"DOM\bob"), default);
        var again = await Users.GetOrCreateUserAsync(Windows("1", @"DOM\bob"), default);
        await Users.GetOrCreateUserAsync(Windows("1", @"DOM\robert"), default);
        var both = await Users.GetOrCreateUsersAsync([Windows("1", @"DOM\robert"), Windows("2", @"DOM\eve")]);
        Start();

        // The first call for a SID creates the user and later ones return it with UserCreated
        // false.
        Assert.Equal((true, false), (first.UserCreated, again.UserCreated));
        Assert.Equal(first.ServerUser.UserId, again.ServerUser.UserId);
        var bob = (await Users.GetAsync(Windows("1", "any"), default))!;
        // Found by SID with any username; Username follows the latest name seen, while Name keeps
        // the first.
        Assert.Equal((first.ServerUser.UserId, @"DOM\robert", @"DOM\bob"), (bob.UserId, bob.Username, bob.Name));
        // Results come back in input order, reusing the existing user for SID 1 and creating one
        // for SID 2, so two users exist in total.
        Assert.Equal([first.ServerUser.UserId, both[1].UserId], both.Select(u => u.UserId));
        Assert.Equal(2, (await Database.GetAllUsersAsync()).Length);
        // Own accounts are never created this way; the call throws UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(Users.CreateUserSource("new@example.com"), default));
    }

    [Fact]
    public async Task SetPrimaryTeamAndMailError_AreStored()
    {
        var ann = await InviteAsync("ann@example.com");
        var bob = await InviteAndUnlockAsync("bob@example.com");

        await Users.SetPrimaryTeamAsync(ann.UserId, 7);
        await Users.SetPrimaryTeamAsync(bob.UserId, 8);
        // Passing null clears a primary team set earlier.
        await Users.SetPrimaryTeamAsync(bob.UserId, null);
        await Users.SetMailErrorAsync(ann.UserId, "mailbox full");
        Start();

        Assert.Equal((7, "mailbox full"), ((await StoredAsync(ann.UserId)).PrimaryTeamId, (await StoredAsync(ann.UserId)).MailError));
        Assert.Null((await StoredAsync(bob.UserId)).PrimaryTeamId);
        // Only the still-locked Ann accepted a mail error; for the unlocked Bob it throws
        // InvalidOperationException, and for an unknown id ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(bob.UserId, "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(999, "x"));
    }

    /// <summary>
    /// Tables in other schemas that point at a user; a column named Tenant holds a tenant name
    /// instead of a user id.
    /// </summary>
    private static readonly (string Schema, string Table, string UserColumn)[] UserRows =
    [
        (LeaveService.Schema, "Leaves", "UserId"), (NotificationService.Schema, "Notifications", "UserId"),
        (AnnualLeaveDatabase.Schema, "AnnualLeaves", "EmployeeId"), (AssignmentUpdaterFactory.Schema, "Assignments", "UserId"),
        (LeaveTypeDatabase.Schema, "LeaveTypes", "Tenant"), (TagCombinationListDatabase.Schema, "TagCombinationLists", "Tenant")
    ];

    // Gives each user a timeline, role, team, custom work time, screenshots, setting and store rows;
    // returns a count of what refers to a user.
    private async Task<Func<int, Task<int>>> AddReferencesAsync(bool multitenancy, params int[] userIds)
    {
        var sqlite = _services.GetRequiredService<SqliteDatabase>();
        var settings = _services.GetRequiredService<GlobalAppSettings>();
        var timelines = _services.GetRequiredService<ITimelineService>();
        var roles = _services.GetRequiredService<ServerRoleDatabase>();
        var screenshots = ScreenshotStorageConfigurationService.GetScreenshotsDir(settings.GetSnapshot());
        // With multitenancy each user is its own tenant; otherwise every user shares the global
        // scope name.
        string Tenant(int id) => multitenancy ? SettingsScopes.User(id).Name : SettingsScopes.Global.Name;
        await timelines.GetTimelinesAsync(default);
        // One team holding all the given users, with no operations.
        await _services.GetRequiredService<TeamDatabase>().SaveAsync(new ServerTeam(1, userIds.Select(id => new ServerTeamMember(id, [])).ToArray()), default);
        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // Adds one custom work time entry per user to the global settings.
            global.SetWorkTimeCustomWorkTime(userIds.Select(id => new CustomWorkTime(id)).ToList());
            await global.CommitAsync();
        }

        foreach (var id in userIds)
        {
            await sqlite.ExecuteAsync("SELECT 1", "INSERT INTO Timelines VALUES ($key, $id, 'Tags', 'PC')", default, ("$key", "t" + id), ("$id", id));
            await roles.AddUserToRoleAsync(ServerRoleDatabase.AdministratorsRoleId, id, default);
            foreach (var (schema, table, column) in UserRows)
            {
                // Tenant tables get only the tenant, Assignments gets tenant and user, and the
                // rest get just the user column.
                var values = column == "Tenant" ? "(Tenant) VALUES ($tenant)" : table == "Assignments" ? "(Tenant, UserId) VALUES ($tenant, $id)" : $"({column}) VALUES ($id)";
                await sqlite.ExecuteAsync(schema, $"INSERT INTO {table} {values}", default, ("$id", id), ("$tenant", Tenant(id)));
            }

            Directory.CreateDirectory(Path.Combine(screenshots, id.ToString()));
            using var userSettings = await settings.GetUpdaterAsync(SettingsScopes.User(id));
            userSettings.Set("Theme", "dark");
            await userSettings.CommitAsync();
        }

        return async id =>
        {
            // The count adds timelines, role operations (all of them, not one per role), team
            // memberships, custom work time entries, one for a screenshot folder, root setting
            // keys, and the rows in each UserRows table.
            var count = (await timelines.GetTimelinesAsync(default)).Count(t => t.UserId == id) + (await roles.GetOperationsAsync(id, default)).Length
                + (await _services.GetRequiredService<TeamDatabase>().GetAllAsync(default)).Sum(t => t.Members.Count(m => m.MemberId == id))
                + settings.GetSnapshotForGlobalScope().GetWorkTimeCustomWorkTime().Count(w => w.UserId == id)
                + (Directory.Exists(Path.Combine(screenshots, id.ToString())) ? 1 : 0)
                + (await settings.GetUpdaterAsync(SettingsScopes.User(id))).GetAllRootKeys().Count;
            foreach (var (schema, table, column) in UserRows)
            {
                // Tenant tables are counted by tenant name, so without multitenancy they also
                // count rows shared with other users.
                count += (await sqlite.QueryAsync(schema, $"SELECT COUNT(*) FROM {table} WHERE {column} = $value", r => r.GetInt32(0), default,
                    ("$value", column == "Tenant" ? Tenant(id) : id))).Single();
            }

            return count;
        };
    }

    // Without multitenancy both users share the global tenant, whose leave types and tag lists stay.
    private const int GlobalTenantRows = 4;

    [Theory]
    [InlineData(false, GlobalTenantRows)]
    [InlineData(true, 0)]
    public async Task Delete_RemovesEverythingThatRefersToTheUser_AndLastTheUser(bool multitenancy, int tenantRowsLeft)
    {
        // Restarts over the constructor's folder with the multitenancy setting for this row.
        Start("--MultitenancyEnabled=" + multitenancy);
        var ann = await InviteAndUnlockAsync("ann@example.com");
        var bob = await InviteAndUnlockAsync("bob@example.com");
        var references = await AddReferencesAsync(multitenancy, ann.UserId, bob.UserId);
        // Bob's count must be unchanged afterwards, so the deletion touches nothing of his.
        var before = await references(bob.UserId);

        await Users.DeleteAsync(ann.UserId, default);

        // Without multitenancy, 2 users × (LeaveTypes + TagCombinationLists) = 4 global-tenant
        // rows still match ann's tenant; with it nothing is left.
        Assert.Equal(tenantRowsLeft, await references(ann.UserId));
        Assert.Equal(before, await references(bob.UserId));
        Assert.Empty(await Database.GetAsync(UserDatabaseQuery.All.WithUserIds(ann.UserId) with { IncludeMarkedAsDeleted = true }));
    }

    [Fact]
    public async Task Delete_WhenAStepFails_KeepsTheUserMarkedDeleted_UntilRemoveAllDeletedUserReferencesFinishes()
    {
        var ann = await InviteAndUnlockAsync("ann@example.com");
        var bob = await InviteAndUnlockAsync("bob@example.com");
        var references = await AddReferencesAsync(false, ann.UserId, bob.UserId);
        var settings = _services.GetRequiredService<GlobalAppSettings>();
        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // An unreadable custom work time value makes one deletion step throw.
            global.Set("WorkTimeCustomWorkTime", "unreadable");
            await global.CommitAsync();
        }

        // The deletion fails, yet the user is already marked deleted, hidden from normal queries,
        // and stripped of role operations, so those steps ran before the failing one.
        await Assert.ThrowsAnyAsync<Exception>(() => Users.DeleteAsync(ann.UserId, default));
        Assert.True((await StoredAsync(ann.UserId)).Deleted);
        Assert.Empty(await Database.GetUsersAsync(default, ann.UserId));
        Assert.Empty(await _services.GetRequiredService<ServerRoleDatabase>().GetOperationsAsync(ann.UserId, default));

        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // Removing the unreadable value lets the remaining steps succeed.
            global.Delete("WorkTimeCustomWorkTime");
            await global.CommitAsync();
        }

        Start();
        // After a restart the cleanup pass finishes the open deletion and removes the user row; as
        // in a full delete, the four shared global-tenant rows stay.
        await Users.RemoveAllDeletedUserReferences();
        Assert.Empty(await Database.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true, UserIds = [ann.UserId] }));
        Assert.Equal(GlobalTenantRows, await references(ann.UserId));
        Assert.False((await StoredAsync(bob.UserId)).Deleted);
    }

    [Fact]
    public async Task RenameDuplicateUsernames_RenamesAllButOneOfTheUsersSharingAUsernameIgnoringCase()
    {
        // Three of the four names are equal when case is ignored.
        string[] names = [@"DOM\bob", @"dom\BOB", @"DOM\eve", @"Dom\Bob"];
        var users = await Users.GetOrCreateUsersAsync(names.Select((name, i) => Windows(i.ToString(), name)));

        await Users.RenameDuplicateUsernames(default);
        Start();

        // The first user keeps its name; the later duplicates, in creation order, become _old and
        // then _old1.
        Assert.Equal([@"DOM\bob", @"dom\BOB_old", @"DOM\eve", @"Dom\Bob_old1"],
            (await Database.GetUsersAsync(default, users.Select(u => u.UserId).ToArray())).Select(u => u.Username));
    }

    [Theory]
    [InlineData(UserType.ManicTime, false, "ChangeEmail,ResetPassword", "Delete,ChangeEmail,ResetPassword,Lock", "Delete")]
    [InlineData(UserType.ManicTime, true, "ChangeEmail,ResetPassword,Unarchive", "Delete,ChangeEmail,ResetPassword,Lock,Unarchive", "Delete,Unarchive")]
    [InlineData(UserType.Windows, false, "", "Delete", "Delete")]
    public async Task AllowedOperations_FollowTheAuthenticationTypeTheCurrentUserAndTheLicenceRoom(
        string authenticationType, bool licenceHasRoom, string onSelf, string onOwnAccount, string onWindowsUser)
    {
        // The authentication type decides which operations exist at all; the third row switches to
        // Windows.
        Start("--AuthenticationType=" + authenticationType);
        // Fills the licence, so current, other and the Windows user below are all created
        // archived.
        for (var i = 0; i < 100 && await Users.IsFullyLicensedAsync(); i++)
        {
            await InviteAsync($"filler{i}@example.com");
        }

        var current = await InviteAsync("current@example.com");
        var other = await InviteAsync("other@example.com");
        var windows = (await Users.GetOrCreateUserAsync(Windows("1", @"DOM\win"), default)).ServerUser;
        if (licenceHasRoom)
        {
            // Archiving one active user frees a seat, which is what makes Unarchive appear on the
            // archived users.
            await Database.SaveAsync((await Database.GetAllUsersAsync()).First(u => !u.Archived).Archive());
        }

        // Traced rows: own accounts offer ChangeEmail and ResetPassword, another account also
        // Delete and Lock, and a Windows user only Delete, each plus Unarchive when there is room;
        // under Windows authentication the current user gets nothing and the others only Delete.
        var operations = await Users.GetUsersAllowedOperationsAsync(current.UserId, [current, other, windows], default);

        // Order() sorts by the enum's underlying values, so the expected strings follow that order
        // rather than the alphabet.
        string Names(IReadOnlySet<ServerUserOperation> set) => string.Join(",", set.Order());
        Assert.Equal([onSelf, onOwnAccount, onWindowsUser], new[] { current, other, windows }.Select(u => Names(operations[u.UserId])));
        Assert.Equal(onOwnAccount, Names(await Users.GetAllowedOperationsAsync(other, current.UserId)));
        // The single-operation check agrees with the set, and a user can never delete itself.
        Assert.Equal(onOwnAccount.Contains("Lock"), await Users.HasUserPermissionsAsync(current.UserId, other, ServerUserOperation.Lock, default));
        Assert.False(await Users.HasUserPermissionsAsync(current.UserId, current, ServerUserOperation.Delete, default));
    }
}
