/*
 * Tests licensing through the application's own Autofac container, built on a fresh temporary data
 * folder. Start builds that container. Passing the same folder again imitates a restart, because
 * settings live on disk. As opens a user-context scope whose token allows only the given
 * operations. Controllers are created from the container inside that scope. The trial is stored by
 * giving ClientLicensingUpdater the empty licence token. The tests check the licence view, key
 * check, post, user limit and resolver, each with and without EditSettings. They also check that a
 * token survives a format and parse round trip.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class LicenseTests
{
    /// <summary>
    /// One user shared by all tests; its id also picks the user settings scope in As.
    /// </summary>
    private static readonly ServerUser User = ServerUser.CreateNew(UserType.ManicTime, "user", "user", "User");

    private static IServiceProvider Start(string? dataDir = null)
    {
        // Without a folder each call gets a new empty one, so nothing is shared between tests.
        dataDir ??= Directory.CreateTempSubdirectory().FullName;
        return AutofacConfiguratorFactory.Create(new GlobalAppSettings("--DataDir=" + dataDir, "--LogsDir=" + Path.Combine(dataDir, "Logs")),
            new ServerStartupArguments()).Configure();
    }

    /// <summary>
    /// The returned scope must be disposed to end the user context; with no operations the token
    /// authorizes nothing.
    /// </summary>
    private static IDisposable As(IServiceProvider services, params Operation[] operations) =>
        services.GetRequiredService<IUserContextScopeFactory>()
            .Create(new UserContext(User, new AuthorizationToken(operations), SettingsScopes.User(User.UserId)));

    /// <summary>
    /// ActivatorUtilities fills the controller's constructor from the container, so the controller
    /// sees the current user context.
    /// </summary>
    private static LicenseController Controller(IServiceProvider services) => ActivatorUtilities.CreateInstance<LicenseController>(services);

    /// <summary>
    /// The empty token is what stores the trial; the same call is used by
    /// RunningServer.CreateUserAsync.
    /// </summary>
    private static Task StoreTrialAsync(IServiceProvider services) =>
        services.GetRequiredService<ClientLicensingUpdater>().UpdateLicensingAsync(LicenseToken.Empty);

    [Fact]
    public async Task Get_ShowsTheStoredTrialWithItsLimit_AlsoAfterARestart_AndNothingWithoutEditSettings()
    {
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var services = Start(dataDir);
        using (As(services, Operation.EditSettings))
        {
            // Before any licensing is stored, Get gives null even with EditSettings.
            Assert.Null(Controller(services).Get());
        }

        await StoreTrialAsync(services);
        // A second container on the same folder must find the trial written by the first.
        var restarted = Start(dataDir);
        using (As(restarted, Operation.EditSettings))
        {
            var view = Controller(restarted).Get();
            // The quantity must equal IntConstants.ymi(6), the trial's user limit as the code
            // under test reads it.
            Assert.Equal(("trial", IntConstants.ymi(6)), (view.LicenseType, view.Quantity));
        }

        using (As(restarted))
        {
            // Without EditSettings Get gives null rather than throwing.
            Assert.Null(Controller(restarted).Get());
        }
    }

    [Fact]
    public void Check_RefusesEveryKey_AndGivesTheEmptyResultWithoutEditSettings()
    {
        var services = Start();
        using (As(services, Operation.EditSettings))
        {
            // Both a padded name with a key and null inputs give the shared InvalidLicenseKey
            // instance, which Assert.Same checks by reference.
            Assert.Same(LicenseCheckResult.InvalidLicenseKey, Controller(services).Check(" Someone ", "ABCD-EFGH-IJKL"));
            Assert.Same(LicenseCheckResult.InvalidLicenseKey, Controller(services).Check(null, null));
        }

        using (As(services))
        {
            // Check answers the shared Null result without EditSettings, while Post throws in the
            // same case.
            Assert.Same(LicenseCheckResult.Null, Controller(services).Check("Someone", "ABCD-EFGH-IJKL"));
        }
    }

    [Fact]
    public async Task Post_StoresTheTrial_RefusesAKeyThatFailsTheCheck_AndIgnoresOtherTypes()
    {
        var services = Start();
        var resolver = services.GetRequiredService<LicenseResolver>();
        using (As(services, Operation.EditSettings))
        {
            // An unknown licence type stores nothing, so the resolver still gives null.
            await Controller(services).Post(new LicensePostViewModel { LicenseType = "other" }, default);
            Assert.Null(resolver.Resolve());

            await Controller(services).Post(new LicensePostViewModel { LicenseType = "trial" }, default);
            // A stored trial resolves to a record whose scope is the empty token.
            Assert.Equal(LicenseToken.Empty, resolver.Resolve()?.Scope);

            // A key that fails the check throws InvalidOperationException and leaves the stored
            // trial as it was.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Controller(services).Post(new LicensePostViewModel { LicenseType = "license", LicenseName = "Someone", LicenseKey = "ABCD" }, default));
            Assert.Equal(LicenseToken.Empty, resolver.Resolve()?.Scope);
        }

        using (As(services))
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Controller(services).Post(new LicensePostViewModel { LicenseType = "trial" }, default));
        }
    }

    [Fact]
    public async Task UserLimit_IsOneWithoutLicensing_AndTheTrialsLimitOnceItIsStored()
    {
        var services = Start();
        // One saved user with no licensing is not fully licensed; after the trial is stored it is.
        await services.GetRequiredService<IUserDatabase>().SaveAsync(User);
        var userService = services.GetRequiredService<UserService>();
        Assert.False(await userService.IsFullyLicensedAsync());

        await StoreTrialAsync(services);
        Assert.True(await userService.IsFullyLicensedAsync());
    }

    [Fact]
    public async Task Resolve_GivesNothingWithoutAnEntry_TheDefaultForTheTrial_AndNothingForAKeyWithoutDetails()
    {
        var services = Start();
        var resolver = services.GetRequiredService<LicenseResolver>();
        // With no licensing entry the resolver gives null.
        Assert.Null(resolver.Resolve());

        await StoreTrialAsync(services);
        // For the trial the resolver gives the default settings record.
        Assert.Equal(SettingsRecord.Default, resolver.Resolve());

        // Stored as the updater stores it, past the check that would refuse the key.
        using var updater = await services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        // The DTO holds the formatted token; it is merged into the global client settings under
        // the key given by StringConstants.Get(34774).
        var licensing = new ClientSettingsLicensingDto { License = LicenseToken.Create("Someone", "ABCD").Format() };
        updater.SetClientSettings(new ClientSettings(new DynamicSettings(updater.GetClientSettings().Global).Update(StringConstants.Get(34774), licensing).Serialize()));
        await updater.CommitAsync();
        // A key entry that carries no licence details resolves to null.
        Assert.Null(resolver.Resolve());
    }

    [Fact]
    public void Token_ParsesBackFromItsFormat()
    {
        // Both the empty token and one with a padded name must parse back equal to themselves.
        foreach (var token in new[] { LicenseToken.Empty, LicenseToken.Create(" Someone ", "ABCD-EFGH") })
        {
            Assert.Equal(token, LicenseToken.Parse(token.Format()));
        }
    }
}
