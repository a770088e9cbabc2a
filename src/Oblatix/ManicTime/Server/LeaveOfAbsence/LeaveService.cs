/*
 * Deletes all of a user's leaves of absence in SQLite with one statement, passing along the schema
 * that creates the table if it is missing.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Users' leaves of absence, one row each.
/// </summary>
public class LeaveService(SqliteDatabase database)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS Leaves (LeaveId INTEGER PRIMARY KEY, UserId INTEGER NOT NULL, Data TEXT);";

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM Leaves WHERE UserId = $userId", cancellationToken, ("$userId", userId));
}
