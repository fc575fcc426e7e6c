namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// How tags are applied when an item already carries tags.
/// </summary>
public enum TagConflictStrategy
{
    Ask,
    DoubleTag,
    FillBlanks,
    Overwrite,
}
