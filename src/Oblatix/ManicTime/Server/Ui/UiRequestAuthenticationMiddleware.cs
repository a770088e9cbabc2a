/*
 * Middleware that handles posts to the UiRequests controller. It looks up the type for the named
 * request and runs default-policy authentication unless that type is marked anonymous. It only
 * authenticates and never ends the request, so the next delegate always runs afterwards.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
	private readonly RequestDelegate _next;

	public UiRequestAuthenticationMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		// Relies on route values already being set when this runs; without them the name is null
		// and authentication is skipped.
		string? requestName = GetUiRequestName(context.GetRouteData());
		if (requestName != null)
		{
			await AuthenticateUiRequestAsync(context, requestName);
		}
		await _next(context);
	}

	private static string? GetUiRequestName(RouteData routeData)
	{
		if (routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post" && routeData.Values["requestName"] is string result)
		{
			return result;
		}
		return null;
	}

	private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
	{
		RequestTypeCache requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
		// Skips unknown names, types that do not carry the attribute on the type itself (inherited
		// attributes are ignored), and anonymous access.
		if (requestTypeCache.GetType(requestName)?.GetCustomAttribute<UiRequestAttribute>(false) is { Access: not UiRequestAccess.Anonymous })
		{
			AuthorizationPolicy policy = await context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>().GetDefaultPolicyAsync();
			// The result is discarded; when authentication succeeds, the evaluator sets
			// context.User for later handlers.
			await context.RequestServices.GetRequiredService<IPolicyEvaluator>().AuthenticateAsync(policy, context);
		}
	}
}
