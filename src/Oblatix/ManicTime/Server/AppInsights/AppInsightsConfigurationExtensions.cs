/*
 * Sets up Application Insights so that telemetry stays local and is sampled as configured.
 * AddAppInsights binds the "AppInsightsSampling" section to AppInsightsSamplingSettings and
 * registers LocalTelemetryChannel. ConfigureAppInsights runs once the service provider is built.
 * It reads those settings and, when the percentage is valid, puts the optional
 * ExtendedSamplingTelemetryProcessor ahead of fixed-rate sampling on the default sink.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    /// <summary>
    /// Telemetry runs through the processor chain and ends in LocalTelemetryChannel; the modules
    /// that would reach other hosts are off. Adaptive sampling is off so that only the sampling
    /// that ConfigureAppInsights sets up applies.
    /// </summary>
    public static IServiceCollection AddAppInsights(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<AppInsightsSamplingSettings>(configuration.GetSection("AppInsightsSampling"));
        services.AddSingleton<ITelemetryChannel, LocalTelemetryChannel>();
        return services.AddApplicationInsightsTelemetry(options =>
        {
            options.EnableAdaptiveSampling = false;
            options.EnableQuickPulseMetricStream = false;
            options.EnableAzureInstanceMetadataTelemetryModule = false;
            options.EnableAppServicesHeartbeatTelemetryModule = false;
        });
    }

    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;

        // A null Percentage, or one outside 0 to 100 such as 150, adds no processors and logs
        // nothing. Because null fails this test, the null-forgiving Value access below cannot meet
        // null.
        if (settings.Percentage is >= 0 and <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // https://github.com/microsoft/ApplicationInsights-dotnet/issues/606#issuecomment-362518471
            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
            {
                // Added before sampling, so any percentage this processor sets on an item is
                // already in place when the sampling step sees it.
                builder.Use(a => new ExtendedSamplingTelemetryProcessor(a, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

            // Type names are joined with commas, for example ["Request","Exception"] becomes
            // "Request,Exception", and null is passed through as it is.
            var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
            builder.UseSampling(settings.Percentage!.Value, excludedTypes);

            // Build installs the processors on the sink, and without it the Use calls above take
            // no effect.
            builder.Build();

            var logger = app.ApplicationServices.GetService<ILoggerFactory>()!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None));
        }

        return app;
    }
}
