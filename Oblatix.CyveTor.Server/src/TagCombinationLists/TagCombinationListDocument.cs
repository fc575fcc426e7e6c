/*
 * Immutable record of a tag combination list, holding parsed and unparsed lines and the UTC time
 * of the last change.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public record TagCombinationListDocument(
    string[] TagCombinations,
    string[] UnparsedTagCombinations,
    DateTime UpdatedUtcTime,
    RandomSequence? Timestamp)
{
    /// <summary>
    /// Starts with a null Timestamp, so the caller or store must assign one.
    /// </summary>
    public static TagCombinationListDocument CreateNew(
        string[] tagCombinations,
        string[] unparsedTagCombinations)
    {
        return new TagCombinationListDocument(
            tagCombinations,
            unparsedTagCombinations,
            DateTime.UtcNow,
            null);
    }
    
    /// <summary>
    /// The with-copy keeps Timestamp unchanged and resets only the lists and the update time.
    /// </summary>
    public TagCombinationListDocument Update(string[] tagCombinations, string[] unparsedTagCombinations)
    {
        return this with
        {
            TagCombinations = tagCombinations,
            UnparsedTagCombinations = unparsedTagCombinations,
            UpdatedUtcTime = DateTime.UtcNow
        };
    }
}
