/*
 * Adds middleware that logs matching requests once the rest of the pipeline has answered them.
 * Settings are bound once from the RequestLogging section, with defaults when the section is
 * absent. They are handed to a request matcher together with a check of whether debug logging is
 * on.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Logging;

public static class RequestLoggingConfigurationExtensions
{
    /// <summary>
    /// Logs each request that the matcher built from the "RequestLogging" section accepts, once it
    /// is answered.
    /// </summary>
    public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app)
    {
        var services = app.ApplicationServices;
        var settings = services.GetRequiredService<GlobalAppSettings>().Configuration.GetSection("RequestLogging").Get<RequestLoggingSettings>()
                       ?? new RequestLoggingSettings();
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(RequestLoggingConfigurationExtensions).FullName!);
        // The debug check is passed as a delegate, so it can be evaluated later rather than only
        // at startup.
        var matcher = RequestMatcher.Create(() => logger.IsEnabled(LogLevel.Debug), settings, services.GetRequiredService<ILogger<RequestMatcher>>());

        return app.Use(async (context, next) =>
        {
            // Unmatched requests pass straight through, with no timing or logging.
            if (!matcher.IsMatch(context))
            {
                await next(context).ConfigureAwait(false);
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            // The timing wraps the whole rest of the pipeline, so the logged status code and
            // elapsed milliseconds describe the finished response.
            await next(context).ConfigureAwait(false);
            logger.LogInformation("{Method} {Path}{Query} from {Address}, request id {RequestId}: {StatusCode} in {Elapsed} ms",
                context.Request.Method, context.Request.PathBase + context.Request.Path, context.Request.QueryString, context.Connection.RemoteIpAddress,
                context.Request.Headers["X-Request-ID"].ToString(), context.Response.StatusCode, stopwatch.ElapsedMilliseconds);
        });
    }
}
