using Microsoft.ApplicationInsights.Channel;

namespace Oblatix.ManicTime.Server.AppInsights;

/// <summary>
/// The end of the telemetry chain: items stay in the process and are dropped here, so no
/// telemetry leaves the machine.
/// </summary>
public sealed class LocalTelemetryChannel : ITelemetryChannel
{
    public bool? DeveloperMode { get; set; }

    public string? EndpointAddress { get; set; }

    public void Send(ITelemetry item)
    {
    }

    public void Flush()
    {
    }

    public void Dispose()
    {
    }
}
