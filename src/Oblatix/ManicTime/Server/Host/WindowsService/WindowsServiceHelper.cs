using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "Server";

    /// <summary>
    /// Takes the Windows service name from the setting WindowsServiceName, when there is one.
    /// </summary>
    public static void Initialize(GlobalAppSettings settings) =>
        ServiceName = settings.Configuration["WindowsServiceName"] ?? ServiceName;
}
