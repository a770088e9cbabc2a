/*
 * At startup, creates the configured first administrator in three steps. First it creates the user
 * locked with a fresh lock secret. Then it unlocks the user with that secret while setting the
 * password and new token and cookie secrets. Finally it adds the user to the Administrators role.
 * It does nothing when either setting is empty or a ManicTime user with the lower-cased name
 * already exists, so later restarts do not repeat the work.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// When the settings name Administrator:Username (an e-mail) and Administrator:Password and no such
/// user exists, makes that user and puts it in the administrators role.
/// </summary>
public class FirstAdministratorStartupService(
    GlobalAppSettings globalAppSettings,
    IUserDatabase userDatabase,
    UserService userService,
    TokenGenerator tokenGenerator,
    ServerRoleDatabase serverRoleDatabase) : IStartupService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var username = globalAppSettings.Configuration["Administrator:Username"];
        var password = globalAppSettings.Configuration["Administrator:Password"];
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return;
        }

        var existing = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTime, username.ToLowerInvariant()), cancellationToken).ConfigureAwait(false);
        if (existing.Length > 0)
        {
            return;
        }

        // The same lock secret goes to both the create call and the unlock call.
        var lockSecret = tokenGenerator.Generate();
        await userService.CreateUserAsync(userService.CreateUserSource(username, lockSecret: lockSecret), cancellationToken).ConfigureAwait(false);
        var user = await userService.UnlockUserAsync(
            userService.CreateUserSource(username, password: password, token: tokenGenerator.Generate(), cookieSecret: tokenGenerator.Generate(), lockSecret: lockSecret),
            cancellationToken).ConfigureAwait(false);
        // The null-forgiving operator assumes the unlock returned a user; a null result would
        // throw here.
        await serverRoleDatabase.AddUserToRoleAsync(ServerRoleDatabase.AdministratorsRoleId, user!.UserId, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Administrator {0} created.", username);
    }
}
