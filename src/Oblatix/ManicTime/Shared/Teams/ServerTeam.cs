/*
 * A team and its members; RemoveMember returns a copy without that user.
 */
namespace Oblatix.ManicTime.Shared.Teams;

public record ServerTeam(int TeamId, ServerTeamMember[] Members)
{
    public ServerTeam RemoveMember(int userId) => this with { Members = Members.Where(x => x.MemberId != userId).ToArray() };
}
