using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users, one row each: the columns that queries filter on, and the whole user as JSON.
/// </summary>
public class UserDatabase(SqliteDatabase database) : IUserDatabase
{
    private const string Schema =
        "CREATE TABLE IF NOT EXISTS Users (UserId INTEGER PRIMARY KEY AUTOINCREMENT, UserType TEXT NOT NULL, UserKey TEXT NOT NULL, " +
        "Archived INTEGER NOT NULL, Deleted INTEGER NOT NULL, Data TEXT NOT NULL);";

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        // 1 = 1 lets each filter below start with AND.
        var sql = "SELECT UserId, Data FROM Users WHERE 1 = 1";
        if (!query.IncludeArchived)
            sql += " AND Archived = 0";
        if (!query.IncludeMarkedAsDeleted)
            sql += " AND Deleted = 0";
        // The ids go in as one JSON array expanded by json_each, so any count needs a single
        // parameter. An empty array matches no user.
        if (query.UserIds != null)
            sql += " AND UserId IN (SELECT value FROM json_each($userIds))";
        if (query.UserType != null)
            sql += " AND UserType = $userType";
        if (query.UserKey != null)
            sql += " AND UserKey = $userKey";

        // All three parameters are always passed, whichever filters are on. UserId comes from the
        // column and overrides whatever the stored JSON holds.
        var users = await database.QueryAsync(Schema, sql + " ORDER BY UserId",
            r => JsonConvert.DeserializeObject<ServerUser>(r.GetString(1))! with { UserId = r.GetInt32(0) }, cancellationToken,
            ("$userIds", JsonConvert.SerializeObject(query.UserIds)), ("$userType", query.UserType), ("$userKey", query.UserKey)).ConfigureAwait(false);
        return users.ToArray();
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        (string, object?)[] values = [("$userId", user.UserId), ("$userType", user.UserType), ("$userKey", user.UserKey),
            ("$archived", user.Archived), ("$deleted", user.Deleted), ("$data", JsonConvert.SerializeObject(user))];
        // Id 0 means not stored yet. Any other id updates in place, and an id with no row updates
        // nothing.
        if (user.UserId != 0)
        {
            await database.ExecuteAsync(Schema, "UPDATE Users SET UserType = $userType, UserKey = $userKey, Archived = $archived, Deleted = $deleted, Data = $data WHERE UserId = $userId",
                cancellationToken, values).ConfigureAwait(false);
            return user;
        }

        var userId = await database.QueryAsync(Schema, "INSERT INTO Users (UserType, UserKey, Archived, Deleted, Data) VALUES ($userType, $userKey, $archived, $deleted, $data) RETURNING UserId",
            r => r.GetInt32(0), cancellationToken, values).ConfigureAwait(false);
        // Returns a copy with the new id. The stored JSON still holds 0, which GetAsync covers by
        // reading the column.
        return user with { UserId = userId.Single() };
    }

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// Removes the row itself, unlike the Deleted flag that SaveAsync writes.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default) =>
        database.ExecuteAsync(Schema, "DELETE FROM Users WHERE UserId = $userId", cancellationToken, ("$userId", userId));
}
