using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "WorkTimeCustomWorkTime";

    /// <summary>
    /// A missing setting gives a new empty list, so callers can change it and pass it back.
    /// </summary>
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTime>>(CustomWorkTimeKey) ?? [];

    /// <summary>
    /// Replaces the whole stored list under the key.
    /// </summary>
    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater settings, List<CustomWorkTime> customWorkTimes) =>
        settings.Set(CustomWorkTimeKey, customWorkTimes);
}
