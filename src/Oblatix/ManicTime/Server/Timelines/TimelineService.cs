using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>
/// Timelines and their tag periods in SQLite.
/// </summary>
public class TimelineService(SqliteDatabase database) : ITimelineService
{
    /// <summary>
    /// Passed with every call. IF NOT EXISTS lets it run again and again without error.
    /// </summary>
    private const string Schema =
        "CREATE TABLE IF NOT EXISTS Timelines (TimelineKey TEXT PRIMARY KEY, OwnerId INTEGER NOT NULL, SchemaName TEXT NOT NULL, DeviceName TEXT);" +
        "CREATE TABLE IF NOT EXISTS TagPeriods (TimelineKey TEXT NOT NULL, StartTime TEXT NOT NULL, EndTime TEXT NOT NULL, Tags TEXT NOT NULL);";

    private const string SelectTimelines = "SELECT TimelineKey, OwnerId, SchemaName, DeviceName FROM Timelines";

    /// <summary>
    /// TimelineKey is the primary key, so at most one row comes back.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await database.QueryAsync(Schema, SelectTimelines + " WHERE TimelineKey = $key", ReadTimeline, cancellationToken, ("$key", timelineKey))
            .ConfigureAwait(false)).SingleOrDefault();

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        (await database.QueryAsync(Schema, SelectTimelines, ReadTimeline, cancellationToken).ConfigureAwait(false)).ToArray();

    /// <summary>
    /// With no ORDER BY, periods come back in whatever order SQLite returns them.
    /// </summary>
    public async Task<TagPeriod[]> GetTagPeriodsAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await database.QueryAsync(Schema, "SELECT StartTime, EndTime, Tags FROM TagPeriods WHERE TimelineKey = $key",
            r => new TagPeriod(r.GetDateTime(0), r.GetDateTime(1), r.GetString(2)), cancellationToken, ("$key", timelineKey)).ConfigureAwait(false)).ToArray();

    /// <summary>
    /// All periods are inserted in one transaction. If any insert throws, disposing the uncommitted
    /// transaction rolls it back, so none are stored. An empty sequence commits nothing.
    /// </summary>
    public async Task AddTagPeriodsAsync(string timelineKey, IEnumerable<TagPeriod> periods, CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenAsync(Schema, cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var period in periods)
        {
            await using var command = SqliteDatabase.CreateCommand(connection,
                "INSERT INTO TagPeriods (TimelineKey, StartTime, EndTime, Tags) VALUES ($key, $start, $end, $tags)",
                ("$key", timelineKey), ("$start", period.StartTime), ("$end", period.EndTime), ("$tags", period.Tags));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken)
    {
        // Both statements share $key. Periods go before the timeline row, so no periods are left
        // for a missing timeline.
        await database.ExecuteAsync(Schema,
            "DELETE FROM TagPeriods WHERE TimelineKey = $key; DELETE FROM Timelines WHERE TimelineKey = $key", cancellationToken,
            ("$key", timelineKey)).ConfigureAwait(false);
        // A null deletedBy is logged as a deletion by the server.
        ApplicationLog.WriteInfo("Timeline " + timelineKey + " deleted by " + (deletedBy?.Username ?? "the server") + ": " + reason);
    }

    /// <summary>
    /// A NULL DeviceName is read as null, which ServerTagTimelineService takes to mean the timeline
    /// belongs to no device.
    /// </summary>
    private static Timeline ReadTimeline(Microsoft.Data.Sqlite.SqliteDataReader r) =>
        new(r.GetString(0), r.GetInt32(1), new ChangeLogSchema(new ChangeLogSchemaType(r.GetString(2))), r.IsDBNull(3) ? null : r.GetString(3));
}
