/*
 * Adds license-limit checks, user locking, bulk get-or-create and cleanup of deleted users to
 * UserService. Each method builds a query from UserDatabaseQuery.All and reads users through
 * _userDatabase. Locking then saves the changed user, and cleanup hands each deleted user to
 * DeleteUserDataAsync. Every method except the license check runs inside a Profiler task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<bool> IsFullyLicensedAsync(CancellationToken cancellationToken = default)
        {
            var licenses = _licenseReader.Resolve();
            // Archived users are excluded, so they do not count toward the limit.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
    
            var currentUsersCount = users.Length;
            // With no resolved license the limit is 1. For example, 0 active users gives 0 < 1,
            // which is true, and 1 user gives false.
            var currentUsersLimit = licenses?.Options.UserLimit ?? 1;
            return currentUsersCount < currentUsersLimit;
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");

            // The cast throws InvalidCastException for any other IUserSource implementation.
            var lockUser = (ManicTimeUser)user;

            if (string.IsNullOrEmpty(lockUser.LockSecret))
                throw new ArgumentException("LockUser arguments are missing.");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(lockUser.UserType, lockUser.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one user matches the type and key, and returns
            // null if none does.
            var foundUser = users.SingleOrDefault();

            if (foundUser == null)
                return null;

            // The secret is stored only in its TripleDesCipher-encrypted form.
            var lockedUser = foundUser.Lock(TripleDesCipher.Encrypt(lockUser.LockSecret));
            await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
            return lockedUser;
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
            var result = new List<ServerUser>();
            foreach (var user in userSources)
            {
                // Sources are handled one at a time in input order, so the result array lines up
                // with the input.
                var getOrCreateResult = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
                result.Add(getOrCreateResult.ServerUser);
            }
            return result.ToArray();
        }

        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            // Users are processed one at a time, and only those flagged Deleted are handled.
            foreach (var user in users.Where(a => a.Deleted))
                await DeleteUserDataAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
