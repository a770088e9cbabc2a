/*
 * Soft-deletes users and records forgotten-password requests. DeleteAsync loads a user by id,
 * saves the deleted form, then hands the saved user to DeleteUserDataAsync. The two private
 * helpers remove a user's custom work-time entries from global settings and delete the timelines
 * whose UserId matches. ForgetPasswordAsync checks the reset fields, finds the user by type and
 * key, encrypts the reset secret and saves the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault gives null when no user matches and throws if the query returns
                // more than one.
                var user = users.SingleOrDefault();

                // Missing or already-deleted users are skipped, so calling this twice for the same
                // id does nothing the second time.
                if (user is not null && user.Deleted is false)
                {
                    // The copy returned by SaveAsync replaces the local one, so
                    // DeleteUserDataAsync works with the saved state.
                    user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                    await DeleteUserDataAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            IGlobalAppSettingsUpdater globalSettingsUpdater;

            // Only multitenant OpenID Connect setups use the default updater; every other
            // combination uses the global-scope updater. Both are fetched with
            // CancellationToken.None, while the commit below honours the caller's token.
            if (snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled())
            {
                globalSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            }
            else
            {
                globalSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            }

            using (globalSettingsUpdater)
            {
                var customWorktimeSettings = globalSettingsUpdater.GetWorkTimeCustomWorkTime();

                // ToArray collects the matches first, so RemoveRange does not change the list
                // while it is still being enumerated.
                var settingsToRemove = customWorktimeSettings.Where(x => x.UserId == userId)
                    .ToArray();

                // Settings are committed only when at least one entry was removed.
                if (settingsToRemove.Any())
                {
                    customWorktimeSettings.RemoveRange(settingsToRemove);

                    globalSettingsUpdater.SetWorkTimeCustomWorkTime(customWorktimeSettings);

                    await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // All timelines are fetched and then filtered in memory by owner.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.UserId == userId);

            foreach (var timeline in timelines)
            {
                // Deletions run one after another, each awaited before the next.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // The secret and the date must both be present, or an ArgumentException is thrown.
                if (String.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate.HasValue is false)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();

                // An unknown user, or one with a non-empty LockSecret, is left unchanged and
                // yields null.
                if(user is null || !String.IsNullOrEmpty(user.LockSecret))
                {
                    return null;
                }

                // The null-forgiving operators depend on the check at the top of the method.
                var updatedUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret!), manicTimeUser.PasswordResetDate!.Value);

                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
