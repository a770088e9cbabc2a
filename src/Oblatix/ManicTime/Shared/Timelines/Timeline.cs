using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline; DeviceName is null for a timeline that the server keeps itself.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, ChangeLogSchema Schema, string? DeviceName)
{
    public int UserId => OwnerId;

    public string GetDeviceDisplayName() => DeviceName ?? "";
}
