using System;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// What the server runs in: a container, a Windows service or a console.
/// </summary>
public static class HostEnvironment
{
    public static string Type =>
        Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ? "Container"
        : OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService"
        : "Console";
}
