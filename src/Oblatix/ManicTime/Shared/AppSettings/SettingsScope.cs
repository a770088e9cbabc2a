namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The part of the stored settings that a snapshot or an updater reads and writes.
/// </summary>
public record SettingsScope(string Name);
