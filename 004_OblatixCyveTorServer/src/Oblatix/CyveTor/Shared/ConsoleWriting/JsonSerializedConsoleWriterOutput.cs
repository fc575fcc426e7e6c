/*
 * Writes error and warning console entries as one JSON object per line, with Level and Message
 * properties, and drops every other entry type. Pieces written with ConsoleLineEnding.None wait in
 * a shared buffer until a NewLine piece flushes them all as one message.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new object();
    private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // The lock keeps pieces from concurrent writers from mixing in the shared buffer.
        lock (_syncRoot)
        {
            // Skipped entry types never reach the buffer, so they cannot end a pending line.
            if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Warning)
                return;

            _continueOutputBuffer.Append(entry);

            switch (lineEnding)
            {
                case ConsoleLineEnding.NewLine:
                    var outputEntry = new
                    {
                        Level = entryType.ToString(),
                        Message = _continueOutputBuffer.ToString(),
                    };
                    Console.WriteLine(JsonConvert.SerializeObject(outputEntry));
                    _continueOutputBuffer.Clear();
                    break;

                case ConsoleLineEnding.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }
}
