using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    /// <summary>
    /// The other members of the teams in which the current user's membership holds the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Where(t => t.Members.Any(m => m.MemberId == userId && m.Operations.Contains(operation)))
            .SelectMany(t => t.Members)
            .Where(m => m.MemberId != userId)
            .Select(m => new TeamMember(m.MemberId))
            .Distinct()
            .ToArray();
    }
}
