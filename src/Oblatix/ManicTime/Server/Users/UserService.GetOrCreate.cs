/*
 * Looks up server users by their source's type and key, creating one on first sight, and works out
 * which operations the current user may perform on each listed user. Find-or-create runs under a
 * lock keyed by the formatted type and key, so callers for the same source are serialized. New
 * users are saved archived when the server is not fully licensed. Existing users have their stored
 * username refreshed when the source reports a different one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // The license check runs once here and is shared by the builder for every user in the
        // list.
        var canCreateUser = await IsFullyLicensedAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, canCreateUser));

        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(
            a => a.UserId,
            usersOperationBuilder.GetAllowedOperations);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task(nameof(UserService) + "." + nameof(GetAsync));

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // SingleOrDefault returns null when nothing matches and throws when more than one row has
        // this type and key.
        return users.SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));

        // The lock is taken before the lookup, so the read, create and save below cannot
        // interleave with another call for the same key.
        using var _ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user is null)
        {
            // This is an exact type check, so subclasses do not match; users of this type are
            // never created here.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            using var createUserTask = Profiler.Task("CreateUser");
            var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

            var userType = userSource.UserType;
            var userKey = userSource.UserKey;
            var username = userSource.Username ?? "";
            var name = userDetails.Name ?? "";

            user = ServerUser.CreateNew(userType: userType, userKey: userKey, username: username, name: name);

            // An unlicensed server still stores the new user, but archived.
            var shouldBeArchived = !await IsFullyLicensedAsync(cancellationToken).ConfigureAwait(false);
            if (shouldBeArchived)
            {
                user = user.Archive();
            }

            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            return new GetOrCreateUserResult(user, true);
        }

        // A null source username counts as empty, so it matches a stored empty username; only the
        // username changes, and name and key are kept.
        if(user.Username != (userSource.Username ?? ""))
        {
            user = await _userDatabase.SaveAsync(user.Update(username: userSource.Username ?? "", name: user.Name, userKey: user.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, false);
    }
}
