using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Resolved as UserContextAccessor, the same single instance as the token accessor.
/// </summary>
public interface IUserAccessor
{
    ServerUser User { get; }
}
