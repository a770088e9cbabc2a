namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Bound from the "RequestLogging" section. A null list turns off its filter.
/// </summary>
public class RequestLoggingSettings
{
    public bool LogAllDebugRequests { get; set; }

    public string[]? Addresses { get; set; }

    public string[]? DeviceNames { get; set; }

    public string[]? EnvironmentIds { get; set; }

    public string[]? Paths { get; set; }
}
