/*
 * Creates, deactivates and changes the email of users of the "ManicTime" type, and checks whether
 * the current user may perform an operation on another user. Every method reads or writes through
 * the shared user database. Each change comes back as a value from a ServerUser method and is then
 * saved. Creation and the permission check both depend on the license state from
 * IsFullyLicensedAsync.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync));
            // The cast throws if the source is not a ManicTimeUser, before any validation runs.
            var user = (ManicTimeUser)manicTimeUser;
            if (string.IsNullOrEmpty(user.LockSecret)
                || string.IsNullOrEmpty(user.Username)
                || !user.ValidateEmail())
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            // Only the encrypted lock secret is handed to the new user record.
            var lockSecret = TripleDesCipher.Encrypt(user.LockSecret);
            var isBelowLicenseLimit = await IsFullyLicensedAsync(cancellationToken).ConfigureAwait(false);
            var newUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null, null, lockSecret, 1, null);

            // When the license limit is reached, the user is still saved, but in archived form.
            if (!isBelowLicenseLimit)
            {
                newUser = newUser.Archive();
            }

            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeleteUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var dbUser = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            // No match returns null; more than one match makes SingleOrDefault throw.
            var existingUser = dbUser.SingleOrDefault();
            if (existingUser is null)
            {
                return null;
            }

            // Deleting keeps the record: it is deactivated and saved back, not removed.
            var deleted = existingUser.Deactivate();
            return await _userDatabase.SaveAsync(deleted, cancellationToken).ConfigureAwait(false);
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync));

            var user = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);
            var serverUser = user.SingleOrDefault() ?? throw new NotFoundException($"User with id {userId} could not be found.");
            // Users of other types are reported as not found rather than as the wrong type.
            if (serverUser.UserType != "ManicTime")
            {
                throw new UserNotFoundException();
            }

            serverUser = serverUser.Update(email, serverUser.Name, email.ToLowerInvariant());
            if (serverUser.Password != null)
            {
                // Only users with a password get two freshly generated tokens, each encrypted,
                // alongside the existing password.
                serverUser = serverUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
            }

            // Once the changes are built, the caller's token can no longer cancel the save.
            await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", serverUser.UserId, serverUser.UserKey, serverUser.Username);
        }

        public async Task<bool> HasUserPermissionsAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            var authType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var belowLimit = await IsFullyLicensedAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authType, currentUserId, belowLimit));

            // The whole allowed set for the target user is built, then checked for the requested
            // operation.
            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }
    }
}
