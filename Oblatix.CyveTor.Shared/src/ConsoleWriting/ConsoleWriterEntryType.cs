namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Regular = 0,
    Info = 1,
    Information = Info,
    Success = 2,
    SuccessfulResult = 3,
    Warning = 4,
    Error = 5,
}
