namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared through a link: Hash is the link's key, TagCombinations the tags it shows.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }

    public string Hash { get; set; } = "";

    public string Name { get; set; } = "";

    public string[] TagCombinations { get; set; } = [];

    public int BillableFilterType { get; set; }
}
