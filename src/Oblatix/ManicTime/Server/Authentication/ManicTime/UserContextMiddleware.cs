/*
 * For each request, parses the numeric NameIdentifier claim that authentication set, loads that
 * user and the operations of the user's server roles, and opens a user context scope around the
 * rest of the pipeline. A request with no parsable id or no matching user runs on with no scope
 * opened.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sets the signed-in user's context, with the token of the server roles holding the user, for the
/// rest of the request.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory userContextScopeFactory)
    {
        IDisposable? userContextScope = null;
        if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)
            && (await userDatabase.GetUsersAsync(context.RequestAborted, userId).ConfigureAwait(false)).SingleOrDefault() is { } user)
        {
            var token = new AuthorizationToken(await serverRoleDatabase.GetOperationsAsync(userId, context.RequestAborted).ConfigureAwait(false));
            userContextScope = userContextScopeFactory.Create(new UserContext(user, token, SettingsScopes.User(userId)));
        }

        // Using accepts a null scope; a scope that was opened is disposed after next returns,
        // which ends the user context.
        using (userContextScope)
        {
            await next(context).ConfigureAwait(false);
        }
    }
}
