using System;

namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// An activity of a legacy timeline, in one group or one group list.
/// </summary>
public class ActivityResource
{
    public string? DisplayName { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    public string? GroupId { get; set; }

    public string? GroupListId { get; set; }

    public bool IsActive { get; set; }

    public string? TextData { get; set; }
}
