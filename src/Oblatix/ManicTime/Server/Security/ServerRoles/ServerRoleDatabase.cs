/*
 * Stores server roles and their members in two SQLite tables, keeping each role's operations as a
 * JSON array. Before operations are read or a member is added, the Administrators role is upserted
 * with every Operation value, once per instance. So that role exists before it is used, and its
 * stored list matches the current enum.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Server roles with the operations they allow, and the users each role holds. The administrators
/// role, allowing every operation, is made with the tables.
/// </summary>
public class ServerRoleDatabase(SqliteDatabase database)
{
    public const string AdministratorsRoleId = "Administrators";

    private const string Schema =
        "CREATE TABLE IF NOT EXISTS ServerRoles (RoleId TEXT PRIMARY KEY, Name TEXT NOT NULL, Operations TEXT NOT NULL);" +
        "CREATE TABLE IF NOT EXISTS ServerRoleUsers (RoleId TEXT NOT NULL, UserId INTEGER NOT NULL, PRIMARY KEY (RoleId, UserId));";

    /// <summary>
    /// Set only after a successful upsert; if the upsert throws, the flag stays false and the next
    /// call tries again.
    /// </summary>
    private bool _administratorsRoleMade;

    public async Task<Operation[]> GetOperationsAsync(int userId, CancellationToken cancellationToken)
    {
        await MakeAdministratorsRoleAsync(cancellationToken).ConfigureAwait(false);
        var operations = await database.QueryAsync(Schema,
            "SELECT r.Operations FROM ServerRoles r JOIN ServerRoleUsers u ON u.RoleId = r.RoleId WHERE u.UserId = $userId",
            r => JsonConvert.DeserializeObject<Operation[]>(r.GetString(0))!, cancellationToken, ("$userId", userId)).ConfigureAwait(false);
        // A user in several roles gets the union of their operations: roles allowing
        // [EditSettings, ViewUsers] and [ViewUsers] give [EditSettings, ViewUsers].
        return operations.SelectMany(o => o).Distinct().ToArray();
    }

    public async Task AddUserToRoleAsync(string roleId, int userId, CancellationToken cancellationToken)
    {
        await MakeAdministratorsRoleAsync(cancellationToken).ConfigureAwait(false);
        // INSERT OR IGNORE with the (RoleId, UserId) key makes adding an existing member do
        // nothing.
        await database.ExecuteAsync(Schema, "INSERT OR IGNORE INTO ServerRoleUsers (RoleId, UserId) VALUES ($roleId, $userId)", cancellationToken,
            ("$roleId", roleId), ("$userId", userId)).ConfigureAwait(false);
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync(Schema, "DELETE FROM ServerRoleUsers WHERE UserId = $userId", cancellationToken, ("$userId", userId));

    private async Task MakeAdministratorsRoleAsync(CancellationToken cancellationToken)
    {
        if (!_administratorsRoleMade)
        {
            // ON CONFLICT updates only Operations, so an existing row's Name is kept.
            await database.ExecuteAsync(Schema,
                "INSERT INTO ServerRoles (RoleId, Name, Operations) VALUES ($roleId, $roleId, $operations) ON CONFLICT (RoleId) DO UPDATE SET Operations = excluded.Operations",
                cancellationToken, ("$roleId", AdministratorsRoleId), ("$operations", JsonConvert.SerializeObject(Enum.GetValues<Operation>()))).ConfigureAwait(false);
            _administratorsRoleMade = true;
        }
    }
}
