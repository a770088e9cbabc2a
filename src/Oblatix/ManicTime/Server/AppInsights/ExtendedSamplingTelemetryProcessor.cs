/*
 * A telemetry processor that sets SamplingPercentage to 100 on sampling-capable items that are
 * traces at or above a set severity, or whose category starts with a listed prefix. Every item,
 * marked or not, is then passed to the next processor. Items that do not support sampling are
 * forwarded untouched.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel) : ITelemetryProcessor
{
    /// <summary>
    /// A null next processor fails at construction rather than on the first item.
    /// </summary>
    private readonly ITelemetryProcessor _next = next ?? throw new ArgumentNullException(nameof(next));

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling supportSamplingTelemetry)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSamplingTelemetry.SamplingPercentage = 100;
            }
        }

        // Next TelemetryProcessor in chain.
        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (excludedMinSeverityLevel != null)
        {
            if (telemetry is TraceTelemetry traceTelemetry)
            {
                // Only traces are checked. With a minimum of Warning, an Error trace matches and
                // an Information trace does not. A trace with no severity does not match, because
                // the lifted comparison with null is false.
                return traceTelemetry.SeverityLevel >= excludedMinSeverityLevel;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty list never matches, so only the severity rule can apply.
        if (excludedCategories?.Any() == true)
        {
            if (telemetry is ISupportProperties { Properties: var properties })
            {
                if (properties.TryGetValue("CategoryName", out var categoryName))
                {
                    if (!string.IsNullOrWhiteSpace(categoryName))
                    {
                        // Matches by prefix, ignoring case, so "Oblatix" matches
                        // "Oblatix.ManicTime.Server.X". Blank category names never match.
                        return excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
        }

        return false;
    }
}
