using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Jobs;

/// <summary>
/// Makes updaters of the users' job assignments, kept by tenant: the settings scope of the current
/// context with multitenancy, else the global one.
/// </summary>
public class AssignmentUpdaterFactory(SqliteDatabase database, GlobalAppSettings globalAppSettings)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS Assignments (AssignmentId INTEGER PRIMARY KEY, Tenant TEXT NOT NULL, UserId INTEGER NOT NULL, Data TEXT);";

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var assignments = await database.QueryAsync(Schema, "SELECT AssignmentId, UserId FROM Assignments WHERE Tenant = $tenant",
            r => new Assignment(r.GetInt32(0), r.GetInt32(1)), cancellationToken,
            ("$tenant", globalAppSettings.CurrentScope().Name)).ConfigureAwait(false);
        return new AssignmentUpdater(database, assignments);
    }
}

public record Assignment(int AssignmentId, int UserId);
