/*
 * Deletes all of a user's notification rows from SQLite in one statement, passing along the schema
 * that creates the table if it is missing.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications for users, one row each.
/// </summary>
public class NotificationService(SqliteDatabase database)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS Notifications (NotificationId INTEGER PRIMARY KEY, UserId INTEGER NOT NULL, Data TEXT);";

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM Notifications WHERE UserId = $userId", cancellationToken, ("$userId", userId));
}
