/*
 * Collects deletions of a tenant's job assignments in memory and writes them in one transaction.
 * The delete methods remove items from the list passed in and queue them. CommitAsync issues one
 * DELETE per queued id and then clears the queue. Disposing drops uncommitted deletions without
 * touching the database.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Jobs;

/// <summary>
/// Changes a copy of the tenant's assignments; only CommitAsync stores the changes.
/// </summary>
public sealed class AssignmentUpdater(SqliteDatabase database, List<Assignment> assignments) : IDisposable
{
    private readonly List<Assignment> _deleted = [];

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate)
    {
        _deleted.AddRange(assignments.Where(predicate));
        // The predicate runs twice per item, once to queue it and once to remove it, so it must
        // give the same answer both times.
        assignments.RemoveAll(a => predicate(a));
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(AssignmentUpdaterFactory.Schema, cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var assignment in _deleted)
        {
            await using var command = SqliteDatabase.CreateCommand(connection, "DELETE FROM Assignments WHERE AssignmentId = $id", ("$id", assignment.AssignmentId));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _deleted.Clear();
    }

    public void Dispose() => _deleted.Clear();
}
