/*
 * Writes console entries as one JSON object per line. Info and Error pieces collect in a shared
 * buffer until a piece arrives with a New line ending. That buffer is then serialized together
 * with the type of the final piece and cleared. Every other entry type is dropped. A lock keeps
 * concurrent writers from mixing their pieces.
 */
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new();
    private readonly StringBuilder _continueOutputBuffer = new();
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            switch (entryType)
            {
                case ConsoleWriterEntryType.Info:
                case ConsoleWriterEntryType.Error:
                    // Appending before the line-ending check is what lets Continue pieces pile up:
                    // writing Info "a" with Continue and then Info "b" with New prints
                    // {"Type":"Info","Content":"ab"}.
                    _continueOutputBuffer.Append(entry);
                    switch (lineEnding)
                    {
                        case ConsoleLineEnding.New:
                            // The Type comes only from the piece that ends the line, so an Info
                            // piece followed by an Error piece is labelled Error.
                            var json = Newtonsoft.Json.JsonConvert.SerializeObject(
                                new { Type= entryType.ToString(), Content = _continueOutputBuffer.ToString() });
                            Console.WriteLine(json);
                            
                            _continueOutputBuffer.Clear();
                            break;
                        case ConsoleLineEnding.Continue:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                    }
                    break;
            }
        }
    }
}
