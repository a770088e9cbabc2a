using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A user in a team; Operations are what the membership allows over the team's other members.
/// </summary>
public record ServerTeamMember(int MemberId, Operation[] Operations);
