using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Lists of tag combinations, one row each, kept by tenant: the settings scope of the current context
/// with multitenancy, else the global one.
/// </summary>
public class TagCombinationListDatabase(SqliteDatabase database, IMultitenancySettings multitenancySettings)
{
    internal const string Schema = "CREATE TABLE IF NOT EXISTS TagCombinationLists (ListId INTEGER PRIMARY KEY, Tenant TEXT NOT NULL, Data TEXT);";

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM TagCombinationLists WHERE Tenant = $tenant", cancellationToken,
            ("$tenant", ((multitenancySettings.Enabled ? UserContextAccessor.Current?.SettingsScope : null) ?? SettingsScopes.Global).Name));
}
