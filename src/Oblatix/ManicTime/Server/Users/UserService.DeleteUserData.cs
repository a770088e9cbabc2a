/*
 * Removes everything stored for a server user, then deletes the user record itself. The first
 * block runs inside a user context scope built for that user with no authorization token and a
 * user-level settings scope, and clears timelines, server role memberships, leaves, notifications
 * and annual leave entries. The later steps run after that scope is disposed and clear team
 * memberships, work time settings, screenshots, user-scoped app settings and, without
 * multitenancy, the user's assignments.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteUserDataAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Declared with `using var`, so the profiler scope stays open until the method returns and
        // times every step.
        using var _ = Profiler.Task("UserService.RemoveAllUserReferences");
        using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // All annual leaves are loaded and filtered in memory by EmployeeId; ToArray fixes the
            // list before any deletes run.
            var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(o => o.EmployeeId == user.UserId)
                .ToArray();

            foreach (var annualLeave in annualLeaves)
            {
                // Each delete gets CancellationToken.None, so the caller's token cannot stop this
                // loop partway through.
                await _annualLeaveDatabase
                    .DeleteAsync(annualLeave.Id, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                assignmentUpdater.DeleteAll();
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        foreach (var team in allTeams)
        {
            // Only teams that list the user as a member are saved again; the others are not
            // written.
            if (team.Members.Any(x => x.MemberId == user.UserId))
            {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }
        }

        await DeleteWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        using (var appSettings = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Every root key under the user's settings scope is marked for deletion; nothing is
            // stored until CommitAsync.
            foreach (var key in appSettings.GetAllRootKeys())
            {
                appSettings.Delete(key);
            }

            appSettings.CollectUserEmailReportGarbage(user.UserId, _logger);

            await appSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled)
        {
            using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            assignmentUpdater.DeleteRange(x => x.UserId == user.UserId);
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record goes last, after every step above has used its id to find the data to
        // remove.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
