/*
 * Reads and deletes annual leave rows in SQLite. Each call passes the CREATE TABLE IF NOT EXISTS
 * schema along with its statement.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The annual leave allowed to each employee, one row each.
/// </summary>
public class AnnualLeaveDatabase(SqliteDatabase database)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS AnnualLeaves (Id INTEGER PRIMARY KEY, EmployeeId INTEGER NOT NULL, Data TEXT);";

    /// <summary>
    /// Only the id and the employee id are read; the Data column is not loaded.
    /// </summary>
    public async Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
        (await database.QueryAsync(Schema, "SELECT Id, EmployeeId FROM AnnualLeaves", r => new AnnualLeave(r.GetInt32(0), r.GetInt32(1)), cancellationToken)
            .ConfigureAwait(false)).ToArray();

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM AnnualLeaves WHERE Id = $id", cancellationToken, ("$id", id));
}

public record AnnualLeave(int Id, int EmployeeId);
