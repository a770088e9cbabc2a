namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How imported tag periods meet the periods already on the target timeline.
/// </summary>
public enum TagMode
{
    /// <summary>
    /// Only source periods that overlap no target period are added; the target's periods stay as they are.
    /// </summary>
    ImportMissingPeriods
}
