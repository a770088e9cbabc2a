using System;
using System.IO;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Serves the static files of the folder named by the setting WebRootDir (default: wwwroot beside
/// the program), when that folder exists.
/// </summary>
public static class FileServer
{
    public static string RootDir { get; private set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    public static void Initialize(GlobalAppSettings settings) =>
        RootDir = Path.GetFullPath(settings.Configuration["WebRootDir"] ?? RootDir);
}
