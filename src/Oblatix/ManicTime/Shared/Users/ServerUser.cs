/*
 * Holds a stored user account as an immutable record whose methods each return a changed copy
 * through with, leaving the original as it was. CreateNew leaves UserId at 0, so
 * IUserDatabase.SaveAsync inserts it. The other methods keep the id, so saving their result
 * updates that row.
 */
using System;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user account. Every change gives a new copy; only IUserDatabase.SaveAsync stores it.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string DisplayName => Name;
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    /// <summary>
    /// Tenant 1 unless it is set.
    /// </summary>
    public int TenantId { get; init; } = 1;
    public string? MailError { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public int? PrimaryTeamId { get; init; }
    /// <summary>
    /// Archived and Deleted are separate flags, and no method here resets either one.
    /// </summary>
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public bool IsDeleted => Deleted;

    /// <summary>
    /// The security identifier of a Windows user, which is that user's key.
    /// </summary>
    public string? WindowsIdentity => UserType == Users.UserType.Windows ? UserKey : null;

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? password = null,
        string? token = null, string? cookieSecret = null, string? lockSecret = null, int tenantId = 1, string? mailError = null) =>
        new()
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            Name = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            TenantId = tenantId,
            MailError = mailError
        };

    /// <summary>
    /// Changes only the identity fields; UserType and UserId stay.
    /// </summary>
    public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Delete() => this with { Deleted = true };

    /// <summary>
    /// The same as Delete: it sets Deleted and leaves Archived as it was.
    /// </summary>
    public ServerUser Deactivate() => Delete();

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Sets new credentials and clears LockSecret and MailError; a pending reset secret stays.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null, MailError = null };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    /// <summary>
    /// Clears the reset secret and date before setting credentials; unlike Unlock, it keeps
    /// LockSecret.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Sets the credentials without asking for a reset secret.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    /// <summary>
    /// Null clears the primary team.
    /// </summary>
    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    /// <summary>
    /// Null clears the mail error.
    /// </summary>
    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };
}
