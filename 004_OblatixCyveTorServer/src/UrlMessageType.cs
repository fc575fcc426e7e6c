namespace Oblatix.CyveTor.Server;

/// <summary>
/// Explicit values keep the numeric meaning of each kind fixed if members are reordered.
/// </summary>
public enum UrlMessageType
{
    Error = 0,
    Success = 1,
    Normal = 2,
}
