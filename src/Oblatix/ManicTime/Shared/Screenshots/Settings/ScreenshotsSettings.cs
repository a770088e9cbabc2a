namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// The stored screenshot settings. A null Dir means the default folder under the data folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, long? MaxDirSizeMegabytes, int? KeepDays, bool DeleteOlderScreenshots);
