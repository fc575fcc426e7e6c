namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// What tagging a time range does where it meets activities already tagged: Overwrite replaces
/// them in the range, FillBlanks tags only the untagged parts, DoubleTag adds the new tag beside
/// the existing ones, Merge joins the new tags to the existing tag combination.
/// </summary>
public enum TagMode
{
    Overwrite,
    FillBlanks,
    DoubleTag,
    Merge
}
