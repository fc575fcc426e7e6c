namespace Oblatix.CyveTor.Shared.ConsoleWriting;

/// <summary>
/// Where <see cref="ConsoleWriter"/> writes (the console unless replaced).
/// </summary>
public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding);
}
