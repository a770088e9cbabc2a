namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// The current user's token, or AuthorizationToken.NotSet outside a user context.
    /// </summary>
    AuthorizationToken Token { get; }
}
