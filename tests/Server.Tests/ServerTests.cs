/*
 * Starts the real server in-process on a free loopback port and talks to it over HTTP.
 * RunningServer picks the port, runs Program.Run on a pool thread with its own stop handle, and
 * waits until the server answers. NewContainer builds a second container on the same arguments.
 * Through it, tests change users and settings in the shared data folder, and the running server
 * sees them. ServerTests shares one RunningServer through a class fixture. Tests that stop or
 * restart a server create their own so the shared one stays up. The tests cover startup, Basic
 * sign-in, roles, the first administrator, screenshot settings, settings commits, setup files and
 * user checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The server started as Main starts it, with a first administrator, on a new data folder.
/// </summary>
public sealed class RunningServer : IDisposable
{
    /// <summary>
    /// Set by Stop; Program.Run waits on its handle and returns once it is set.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new();
    /// <summary>
    /// Completes when Program.Run returns, with its exit code or its exception.
    /// </summary>
    private readonly Task<int> _run;

    public RunningServer()
        : this(null)
    {
    }

    internal RunningServer(string? dataDir)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory().FullName;
        // Port 0 lets the system pick a free port; the listener is stopped at once so the server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The administrator username and password make the server create the first administrator
        // on a new folder; AsAdminAsync uses the same pair.
        Args = ["--DataDir=" + DataDir, "--LogsDir=" + Path.Combine(DataDir, "Logs"), "--Url=http://127.0.0.1:" + port,
            "--Administrator:Username=admin@example.com", "--Administrator:Password=Admin-1"];
        // Run blocks until the stop handle is set, so it runs on a pool thread.
        _run = Task.Run(() => Program.Run(Args, _stop.WaitHandle));
        Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
        while (!_run.IsCompleted)
        {
            try
            {
                // Any HTTP answer, even 404, means the server is listening; a refused connection
                // surfaces from Wait as an AggregateException.
                Client.GetAsync("/").Wait();
                return;
            }
            catch (AggregateException)
            {
                // Retries every 100 ms for as long as Run has not ended.
                Thread.Sleep(100);
            }
        }

        // Reached only if Run ended before answering; waiting rethrows its exception, so a failed
        // start fails the constructor.
        _run.Wait();
    }

    public string DataDir { get; }

    public string[] Args { get; }

    public HttpClient Client { get; }

    /// <summary>
    /// Each call builds a new container on the server's data folder, not the one inside the running
    /// server.
    /// </summary>
    public IServiceProvider NewContainer() =>
        AutofacConfiguratorFactory.Create(new GlobalAppSettings(Args), new ServerStartupArguments()).Configure();

    /// <summary>
    /// Makes an unlocked user of the server's own accounts, after storing the trial so that the
    /// licence has room for it.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(string username, string password)
    {
        var services = NewContainer();
        await services.GetRequiredService<ClientLicensingUpdater>().UpdateLicensingAsync(LicenseToken.Empty);
        var userService = services.GetRequiredService<UserService>();
        // The user is created locked with a lock secret. Unlocking with the same secret, plus a
        // password, token and cookie secret, gives the usable user.
        await userService.CreateUserAsync(userService.CreateUserSource(username, lockSecret: "lock"), default);
        return (await userService.UnlockUserAsync(userService.CreateUserSource(username, password: password, token: "t", cookieSecret: "c", lockSecret: "lock"), default))!;
    }

    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string uri, string? username = null, string? password = null)
    {
        var request = new HttpRequestMessage(method, uri);
        if (username != null)
        {
            // Basic credentials are the UTF-8 bytes of "username:password" in Base64; a null
            // password gives "username:".
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        return Client.SendAsync(request);
    }

    public Task<HttpResponseMessage> AsAdminAsync(HttpMethod method, string uri) => SendAsync(method, uri, "admin@example.com", "Admin-1");

    /// <summary>
    /// Result blocks until Run returns and rethrows any exception it ended with.
    /// </summary>
    public int Stop()
    {
        _stop.Set();
        return _run.Result;
    }

    public void Dispose()
    {
        // Servers already stopped by a test are not stopped twice.
        if (!_run.IsCompleted)
        {
            Stop();
        }
    }
}

/// <summary>
/// xUnit builds one RunningServer for all tests of this class, so users created here persist
/// between tests.
/// </summary>
public class ServerTests : IClassFixture<RunningServer>
{
    private readonly RunningServer _server;

    public ServerTests(RunningServer server) => _server = server;

    [Fact]
    public async Task Start_AnswersOnItsUrl_ThenStopsWithStatusZero()
    {
        using var server = new RunningServer();

        // A 404 for an unknown path shows the pipeline is answering.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("/no-such-path")).StatusCode);
        Assert.Equal(0, server.Stop());
        // After a stop, the folder holds at least one log file and the Server.db database.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataDir, "Logs"), "*.log"));
        Assert.True(File.Exists(Path.Combine(server.DataDir, "Server.db")));
    }

    [Fact]
    public async Task SignIn_AcceptsTheRightPassword_AndRefusesWrongOnesAndLockedUsers()
    {
        const string uri = "/ui-api/setup/checkUser?clientUsername=admin@example.com";
        // No credentials and a wrong password both give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SendAsync(HttpMethod.Get, uri)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SendAsync(HttpMethod.Get, uri, "admin@example.com", "wrong")).StatusCode);
        var answer = await _server.AsAdminAsync(HttpMethod.Get, uri);
        // The status is returned as a JSON string, hence the quotes.
        Assert.Equal("\"Valid\"", await answer.Content.ReadAsStringAsync());

        await _server.CreateUserAsync("locked@example.com", "Locked-1");
        // The user has no roles, so a correct sign-in gets 403 rather than 401, even with the
        // username in other case.
        Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(HttpMethod.Get, uri, "LOCKED@example.com", "Locked-1")).StatusCode);
        var userService = _server.NewContainer().GetRequiredService<UserService>();
        // Locking again with a new secret makes the same credentials give 401.
        await userService.LockUserAsync(userService.CreateUserSource("locked@example.com", lockSecret: "again"), default);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.SendAsync(HttpMethod.Get, uri, "locked@example.com", "Locked-1")).StatusCode);
    }

    [Fact]
    public async Task Token_AllowsOnlyTheOperationsOfTheUsersRoles()
    {
        var token = new AuthorizationToken([Operation.EditSettings]);
        Assert.True(token.IsAuthorized(Operation.EditSettings));
        Assert.False(token.IsAuthorized(Operation.CreateSetup));
        Assert.Throws<UnauthorizedAccessException>(() => token.AssertAuthorized(Operation.CreateSetup));

        await _server.CreateUserAsync("norole@example.com", "NoRole-1");
        // A user with no role is refused each of these reads and writes with 403.
        foreach (var (method, uri) in new[] { (HttpMethod.Get, "/ui-api/screenshotsSettings"), (HttpMethod.Get, "/ui-api/setup"), (HttpMethod.Post, "/ui-api/setup"), (HttpMethod.Get, "/ui-api/setup/checkUser?clientUsername=admin@example.com"), (HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true") })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await _server.SendAsync(method, uri, "norole@example.com", "NoRole-1")).StatusCode);
        }

        Assert.Equal(HttpStatusCode.OK, (await _server.AsAdminAsync(HttpMethod.Get, "/ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task FirstAdministrator_IsMadeOnce_AndStillSignsInAfterARestart()
    {
        using var first = new RunningServer();
        // The first server is stopped before the second opens the same folder.
        first.Stop();
        using var second = new RunningServer(first.DataDir);

        Assert.Equal(HttpStatusCode.OK, (await second.AsAdminAsync(HttpMethod.Get, "/ui-api/setup/checkUser?clientUsername=x")).StatusCode);
        var users = await second.NewContainer().GetRequiredService<IUserDatabase>().GetAllUsersAsync();
        // Exactly one user with the administrator's key shows the restart did not create a second
        // one.
        Assert.Single(users, u => u.UserKey == "admin@example.com");
    }

    [Fact]
    public async Task ScreenshotsSettings_AreStoredWhenEnabled_AndDisablingKeepsDirAndKeepDays()
    {
        using var server = new RunningServer();
        // With nothing stored, screenshots are off and both dir and keepDays are null.
        Assert.Equal("{\"enabled\":false,\"dir\":null,\"keepDays\":null}", await (await server.AsAdminAsync(HttpMethod.Get, "/ui-api/screenshotsSettings")).Content.ReadAsStringAsync());

        await server.AsAdminAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/srv/shots&isPathDefault=false&daysLimitValue=30");
        Assert.Equal("{\"enabled\":true,\"dir\":\"/srv/shots\",\"keepDays\":30}", await (await server.AsAdminAsync(HttpMethod.Get, "/ui-api/screenshotsSettings")).Content.ReadAsStringAsync());

        // Posting only screenshotsEnabled=false turns screenshots off but keeps the stored dir and
        // day limit, which survive a restart.
        await server.AsAdminAsync(HttpMethod.Post, "/ui-api/screenshotsSettings?screenshotsEnabled=false");
        server.Stop();
        using var restarted = new RunningServer(server.DataDir);
        Assert.Equal("{\"enabled\":false,\"dir\":\"/srv/shots\",\"keepDays\":30}", await (await restarted.AsAdminAsync(HttpMethod.Get, "/ui-api/screenshotsSettings")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SettingsUpdate_KeepsNothingWithoutCommit()
    {
        // A separate settings object on the server's arguments reads and writes the same stored
        // settings.
        var settings = new GlobalAppSettings(_server.Args);
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            // This updater is disposed without CommitAsync, so the value is dropped.
            updater.Set("Uncommitted", 1);
        }

        using (var updater = await settings.GetUpdaterAsync(SettingsScopes.User(1)))
        {
            updater.Set("Committed", 2);
            await updater.CommitAsync();
        }

        // A missing value reads as 0. The user-scope value is not visible in the global scope but
        // is read back from its own scope.
        Assert.Equal(0, settings.GetSnapshotForGlobalScope().Get<int>("Uncommitted"));
        Assert.Equal(0, settings.GetSnapshotForGlobalScope().Get<int>("Committed"));
        Assert.Equal(2, (await settings.GetUpdaterAsync(SettingsScopes.User(1))).Get<int>("Committed"));
    }

    [Fact]
    public async Task Setup_GivesNoStoredContent_AndASettingsFileWithTheRequestsUrl()
    {
        // With no stored setup the endpoint answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await _server.AsAdminAsync(HttpMethod.Get, "/ui-api/setup")).StatusCode);

        var file = await _server.AsAdminAsync(HttpMethod.Post, "/ui-api/setup");
        Assert.Equal("attachment", file.Content.Headers.ContentDisposition?.DispositionType);
        // The file forbids overriding and points clients at the scheme, host and port of the
        // request; line endings are normalised before comparing.
        var expected = "{\n  \"_override\": \"forbid\",\n  \"server\": {\n    \"url\": \"" + _server.Client.BaseAddress!.GetLeftPart(UriPartial.Authority) + "\"\n  }\n}";
        Assert.Equal(expected, (await file.Content.ReadAsStringAsync()).ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("", "Invalid")]
    [InlineData("nobody@example.com", "Invalid")]
    [InlineData("admin@example.com", "Valid")]
    [InlineData("invited@example.com", "ValidButNeedsCredentials")]
    public async Task CheckUser_TellsUnknownValidAndStillLockedUsersApart(string username, string status)
    {
        var services = _server.NewContainer();
        var userService = services.GetRequiredService<UserService>();
        // Theory rows share the fixture's server, so the invited user is created only on the first
        // row. It stays locked, which gives ValidButNeedsCredentials.
        if (await userService.GetAsync(userService.CreateUserSource("invited@example.com"), default) == null)
        {
            await userService.CreateUserAsync(userService.CreateUserSource("invited@example.com", lockSecret: "lock"), default);
        }

        var answer = await _server.AsAdminAsync(HttpMethod.Get, "/ui-api/setup/checkUser?clientUsername=" + username);
        Assert.Equal("\"" + status + "\"", await answer.Content.ReadAsStringAsync());
    }
}
