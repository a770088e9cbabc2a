using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The server's user jobs, on the stored users.
/// </summary>
public interface IUserService
{
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default);

    Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken = default);

    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default);

    Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default);

    Task RenameDuplicateUsernames(CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    Task<bool> HasUserPermissionsAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);

    Task<bool> IsFullyLicensedAsync(CancellationToken cancellationToken = default);

    Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default);
}
