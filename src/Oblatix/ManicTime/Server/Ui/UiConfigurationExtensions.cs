/*
 * Adds to the application pipeline the middleware that authenticates UI request posts.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
	public static IApplicationBuilder UseUi(this IApplicationBuilder app)
	{
		return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
	}
}
