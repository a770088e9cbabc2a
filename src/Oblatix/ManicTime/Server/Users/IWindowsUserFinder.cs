using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    /// <summary>
    /// Windows only; callers must check the platform first. Null when nothing matches.
    /// </summary>
    [SupportedOSPlatform("windows")]
    WindowsUser? Find(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser? FindBySecurityId(string securityIdentifier);
}
