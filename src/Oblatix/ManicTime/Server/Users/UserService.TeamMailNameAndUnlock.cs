/*
 * Updates single stored users: it sets a primary team, records a mail error, syncs the name from
 * the Windows directory, and unlocks a ManicTime user. Each method looks the user up through
 * _userDatabase, derives a changed user with a method such as SetMailError, Update or Unlock, and
 * saves it. Methods that return a user pass back what SaveAsync returns. Each wraps its work in a
 * profiler scope that is disposed when the method ends.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;
public partial class UserService : IUserService
{
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken: cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if the query yields more than one user.
        var user = users.SingleOrDefault();
        // When no user has this id, the method returns null and saves nothing.
        if (user == null) return null;

        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken: cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();
        // A missing user, any user type other than ManicTime, or an empty LockSecret throws before
        // the error is stored.
        if (user == null) throw new ArgumentException($"User with id {userId} could not be found.");
        if (user.UserType != UserType.ManicTime) throw new InvalidOperationException("Invalid user type");
        if (string.IsNullOrEmpty(user.LockSecret)) throw new InvalidOperationException("Invalid user active status.");

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        // The directory is searched only under Windows authentication; otherwise windowsUser stays
        // null and nothing is saved.
        var isWindows = _globalAppSettings.GetSnapshot().AuthenticationType() is AuthenticationType.Windows;

        var windowsUser = isWindows ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;

        if (windowsUser is not null)
        {
            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            var adName = userDetails?.Name;

            // A save happens when the directory name is known and differs, or when the username
            // differs; if the details call gave no name, the old display name is kept.
            if ((adName is not null && user.DisplayName != adName) || user.Username != windowsUser.Username)
            {
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, adName ?? user.DisplayName, user.UserKey), cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.UnlockUserAsync");

        // The cast throws InvalidCastException for any other IUserSource.
        var mtUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(mtUser.LockSecret) || string.IsNullOrEmpty(mtUser.Password) ||
            string.IsNullOrEmpty(mtUser.Token) || string.IsNullOrEmpty(mtUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey)).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();
        // The stored lock secret is kept encrypted, so it is decrypted before comparison; a
        // missing user or secret leads to the null result.
        if (serverUser?.LockSecret != null && LockSecretMatches(TripleDesCipher.Decrypt(serverUser.LockSecret), mtUser.LockSecret))
        {

            // The password is stored as a hash, while the token and cookie secret are stored as
            // reversible ciphertext.
            var password = _passwordHasher.HashPassword(mtUser.Password);
            var token = TripleDesCipher.Encrypt(mtUser.Token);
            var cookieSecret = TripleDesCipher.Encrypt(mtUser.CookieSecret);
            serverUser = serverUser.Unlock(password, token, cookieSecret);
            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
        return null;
    }

    private static bool LockSecretMatches(string? stored, string? provided)
    {
        // Two nulls count as a match, and a single null counts as a mismatch.
        if (stored is null || provided is null) return stored == provided;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(provided));
    }
}
