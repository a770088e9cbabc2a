using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Made current by UserContextAccessor.Create for the duration of a scope.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope);
