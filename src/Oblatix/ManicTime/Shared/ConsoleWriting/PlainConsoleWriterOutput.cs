using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// Writes entries as plain text: information to standard output, errors to standard error.
/// </summary>
public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        if (lineEnding == ConsoleLineEnding.New)
        {
            writer.WriteLine(entry);
        }
        else
        {
            writer.Write(entry);
        }
    }
}
