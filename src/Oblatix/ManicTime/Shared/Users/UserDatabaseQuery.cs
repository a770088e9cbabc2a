namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users IUserDatabase.GetAsync returns. All includes archived users and leaves out users
/// marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}
