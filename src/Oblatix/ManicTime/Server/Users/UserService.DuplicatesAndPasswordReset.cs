/*
 * Renames users with duplicate usernames and resets user passwords, working against the user
 * database. The duplicate cleanup loads every user, groups the non-deleted ones by username
 * ignoring case, keeps one user per group and saves the rest under new names. Both reset methods
 * find one user by type and key, hash the new password, and encrypt the token and cookie secret
 * with TripleDesCipher. They then save the updated user and return it, or return null when nothing
 * is updated. Only the soft reset first requires the supplied reset secret to match the stored
 * one.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");

        var users = await _userDatabase
            .GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);

        // Deleted users are ignored, so they never force a rename. Grouping ignores case, so "Ann"
        // and "ann" count as duplicates, and only groups with two or more users remain.
        var duplicates = users
            .Where(x => x.IsDeleted == false)
            .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray())
            .Where(x => x.Value.Length > 1)
            ;

        foreach (var (key, sameUsernameUsers) in duplicates)
        {
            // Under Windows authentication, the kept user is the one whose WindowsIdentity matches
            // the account found for the name, compared ignoring case. Otherwise, or if nothing
            // matches, the first user in the group is kept. SingleOrDefault throws if several
            // users share that identity.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(key)
                : null;

            var activeUser = windowsUser != null
                ? sameUsernameUsers.SingleOrDefault(x => x.WindowsIdentity?.Equals(windowsUser.WindowsIdentity, StringComparison.OrdinalIgnoreCase) == true)
                  ?? sameUsernameUsers[0]
                : sameUsernameUsers[0]
                ;

            var suffix = 0;
            foreach (var sameUsernameUser in sameUsernameUsers.Where(x => x != activeUser))
            {
                // Each renamed user keeps its own casing. For three extra users named "Bob" this
                // gives "Bob_old", then "Bob_old1", then "Bob_old2".
                var newName = sameUsernameUser.Username + "_old" + (suffix == 0 ? "" : suffix.ToString());
                await _userDatabase.SaveAsync(sameUsernameUser.Update(newName, sameUsernameUser.DisplayName, sameUsernameUser.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {sameUsernameUser.UserId} renamed from {sameUsernameUser.Username} to {newName}.");
                suffix = suffix + 1;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");

        if (String.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || String.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || String.IsNullOrEmpty(manicTimeUser.CookieSecret))
            throw new ArgumentException("ResetPassword arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if the type-and-key query matches more than one user.
        var user = users.SingleOrDefault();

        // The stored reset secret is encrypted, so it is decrypted and compared exactly with the
        // supplied plain value. A missing user, a missing stored secret or a mismatch all return
        // null without saving anything.
        if (user?.PasswordResetSecret != null && TripleDesCipher.Decrypt(user.PasswordResetSecret) == manicTimeUser.PasswordResetSecret)
        {
            var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            var encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPassword(hashedPassword, encryptedToken, encryptedCookieSecret);

            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            return null;
        }
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

        if (String.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || String.IsNullOrEmpty(manicTimeUser.CookieSecret))
            throw new ArgumentException("ResetPasswordHard arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();

        // Unlike ResetPasswordAsync, no reset secret is checked here, so any user that exists is
        // updated.
        if (user != null)
        {
            var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            var encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

            var updatedUser = user.ResetPasswordHard(hashedPassword, encryptedToken, encryptedCookieSecret);

            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            return null;
        }
    }
}
