/*
 * Gives the screenshots folder from a global settings snapshot, and fails for any provider but the
 * local disk.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Where screenshots are stored. Only the local disk provider is available.
/// </summary>
public static class ScreenshotStorageConfigurationService
{
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    public static string GetScreenshotsDir(IGlobalAppSettingsSnapshot snapshot)
    {
        // The comparison is ordinal and case-sensitive, so "localdisk" also throws.
        if (DefaultProviderName != "LocalDisk")
        {
            throw new InvalidOperationException("Screenshot storage provider " + DefaultProviderName + " is not available.");
        }

        // A stored Dir wins; otherwise the folder is Screenshots under the data folder, e.g.
        // "/data" gives "/data/Screenshots".
        return snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots");
    }
}
