using System;
using System.Threading;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Holds the current user context for the running code flow.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    /// <summary>
    /// AsyncLocal keeps one value per async flow, so concurrent requests never see each other's
    /// context.
    /// </summary>
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current => CurrentContext.Value;

    public ServerUser User => Current?.User!;

    /// <summary>
    /// Outside any scope this is NotSet rather than null.
    /// </summary>
    public AuthorizationToken Token => Current?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        // Disposing restores the context that was current before, so nested scopes unwind in
        // order.
        return new Scope(() => CurrentContext.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
