namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's own work time, in place of the default one.
/// </summary>
public record CustomWorkTime(int UserId);
