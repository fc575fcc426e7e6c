namespace Oblatix.CyveTor.Shared.ConsoleWriting;

/// <summary>
/// Writes messages for the person at the console: errors in red to stderr, warnings in yellow,
/// successes in green.
/// </summary>
public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new ColorConsoleOutput();

    public static void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding = ConsoleLineEnding.NewLine) =>
        Output.Write(entryType, text, lineEnding);

    public static void Info(string text) => Write(ConsoleWriterEntryType.Info, text);

    public static void Success(string text) => Write(ConsoleWriterEntryType.Success, text);

    public static void Warning(string text) => Write(ConsoleWriterEntryType.Warning, text);

    public static void Error(string text) => Write(ConsoleWriterEntryType.Error, text);

    private sealed class ColorConsoleOutput : IConsoleWriterOutput
    {
        private readonly object _sync = new();

        public void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding)
        {
            var color = entryType switch
            {
                ConsoleWriterEntryType.Error => ConsoleColor.Red,
                ConsoleWriterEntryType.Warning => ConsoleColor.Yellow,
                ConsoleWriterEntryType.Success or ConsoleWriterEntryType.SuccessfulResult => ConsoleColor.Green,
                _ => (ConsoleColor?)null,
            };
            var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
            lock (_sync)
            {
                var previous = Console.ForegroundColor;
                if (color is { } c && !Console.IsOutputRedirected)
                    Console.ForegroundColor = c;
                try
                {
                    if (lineEnding == ConsoleLineEnding.NewLine)
                        writer.WriteLine(text);
                    else
                        writer.Write(text);
                }
                finally
                {
                    if (color is not null && !Console.IsOutputRedirected)
                        Console.ForegroundColor = previous;
                }
            }
        }
    }
}
