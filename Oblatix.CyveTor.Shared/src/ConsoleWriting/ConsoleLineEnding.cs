namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public enum ConsoleLineEnding
{
    NewLine = 0,
    None = 1,
}
