using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Lists of tag combinations, one row each, kept by tenant: the settings scope of the current context
/// with multitenancy, else the global one.
/// </summary>
public class TagCombinationListDatabase(SqliteDatabase database, GlobalAppSettings globalAppSettings)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS TagCombinationLists (ListId INTEGER PRIMARY KEY, Tenant TEXT NOT NULL, Data TEXT);";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM TagCombinationLists WHERE Tenant = $tenant", cancellationToken,
            ("$tenant", globalAppSettings.CurrentScope().Name));
}
