/*
 * Stores each team as one row keyed by TeamId, with its members serialized to JSON and their
 * operations written as enum names. The schema constant creates the table on first use.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams, one row each, with their members as JSON.
/// </summary>
public class TeamDatabase(SqliteDatabase database)
{
    private const string Schema = "CREATE TABLE IF NOT EXISTS Teams (TeamId INTEGER PRIMARY KEY, Members TEXT NOT NULL);";

    public async Task<ServerTeam[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var teams = await database.QueryAsync(Schema, "SELECT TeamId, Members FROM Teams",
            r => new ServerTeam(r.GetInt32(0), JsonConvert.DeserializeObject<ServerTeamMember[]>(r.GetString(1))!), cancellationToken).ConfigureAwait(false);
        return teams.ToArray();
    }

    public async Task SaveAsync(ServerTeam team, CancellationToken cancellationToken)
    {
        // INSERT OR REPLACE overwrites the whole row, so saving a team replaces its full member
        // list.
        await database.ExecuteAsync(Schema, "INSERT OR REPLACE INTO Teams (TeamId, Members) VALUES ($teamId, $members)", cancellationToken,
            ("$teamId", team.TeamId), ("$members", JsonConvert.SerializeObject(team.Members, new StringEnumConverter()))).ConfigureAwait(false);
    }
}
