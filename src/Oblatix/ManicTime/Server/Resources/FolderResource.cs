namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A folder of a legacy timeline, as its client sends it.
/// </summary>
public class FolderResource
{
    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public string? DisplayKey { get; set; }
}
