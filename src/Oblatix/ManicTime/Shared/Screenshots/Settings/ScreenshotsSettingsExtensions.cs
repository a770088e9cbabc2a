using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "Screenshots";

    /// <summary>
    /// Screenshots are off until settings are stored.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Set(Key, settings);

    /// <summary>
    /// Changes only Enabled; the other stored values stay.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
}
