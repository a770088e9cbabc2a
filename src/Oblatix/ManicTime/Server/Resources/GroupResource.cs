namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A group of a legacy timeline. FolderId names a folder of the same timeline; TextData is the
/// group's XML text data.
/// </summary>
public class GroupResource
{
    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public bool SkipColor { get; set; }

    public string? Icon16 { get; set; }

    public string? Icon32 { get; set; }

    public string? FolderId { get; set; }

    public string? DisplayKey { get; set; }

    public string? TextData { get; set; }
}
