/*
 * Clears stale password resets: loads every user, keeps those with a reset secret whose reset date
 * is missing or over a day old, and saves each back after RemoveResetPassword.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);
            var users = (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
                .Where(a => a.PasswordResetSecret != null)
                .Where(a =>
                {
                    // A secret with no recorded date is treated as expired.
                    if (!a.PasswordResetDate.HasValue)
                        return true;
                    var now = DateTime.Now;
                    var span = now.Subtract(a.PasswordResetDate.Value);
                    // Strictly more than one day: a reset 25 hours old is removed, one exactly 24
                    // hours old stays.
                    return span.TotalDays > 1;
                });

            // The filter is lazy and runs during this loop; saves happen one at a time.
            foreach (var user in users)
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }
}
