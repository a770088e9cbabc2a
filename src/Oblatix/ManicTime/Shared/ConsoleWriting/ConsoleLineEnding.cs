namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// New ends the line; Continue leaves it open for the next entry.
/// </summary>
public enum ConsoleLineEnding
{
    New,
    Continue
}
