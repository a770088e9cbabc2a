using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server's own accounts, keyed by the lower-cased username, which is an e-mail.
/// A given password reset secret is dated now.
/// </summary>
public class ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
{
    public string UserType => Users.UserType.ManicTime;

    public string UserKey => Username.ToLowerInvariant();

    public string Username { get; } = username;

    public string DisplayName { get; } = displayName ?? username;

    public string? Password { get; } = password;

    public string? Token { get; } = token;

    public string? CookieSecret { get; } = cookieSecret;

    public string? LockSecret { get; } = lockSecret;

    public string? PasswordResetSecret { get; } = passwordResetSecret;

    public DateTime? PasswordResetDate { get; init; } = passwordResetSecret == null ? null : DateTime.Now;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(DisplayName, Username));
}
