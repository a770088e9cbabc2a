namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// The server's console messages, written through Output: plain text unless the start sets
/// another output, such as JsonSerializedConsoleWriterOutput.
/// </summary>
public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.New);
}
