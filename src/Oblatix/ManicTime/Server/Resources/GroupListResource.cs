namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A list of groups of a legacy timeline, shown in one color.
/// </summary>
public class GroupListResource
{
    public string? Color { get; set; }

    public string[] GroupIds { get; set; } = [];
}
