namespace Oblatix.CyveTor.Server.TagCombinationLists;

using Shared;

/// <summary>
/// Tag combination list source settings document.
/// </summary>
/// <param name="SourceType">The type of the data source.</param>
/// <param name="SourceFilePath">The absolute path to the file with source data.</param>
/// <param name="Timestamp">The update timestamp.</param>
/// <param name="UpdatedUtcTime">The time of last update manually or automatically through the file.</param>
public record TagCombinationListSourceSettingsDocument(
    TagCombinationListSourceType SourceType,
    string? SourceFilePath,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime
)
{
    /// <inheritdoc cref="TagCombinationListSourceSettingsDocument.TagCombinationListSourceSettingsDocument(TagCombinationListSourceType, string?, RandomSequence?, DateTime)"/>
    public static TagCombinationListSourceSettingsDocument Create(TagCombinationListSourceType sourceType, string? sourceFilePath, RandomSequence? timestamp, DateTime updatedUtcTime)
    {
        // Passes every value through unchanged, so callers that restore a stored document keep its
        // timestamp and update time exactly.
        return new TagCombinationListSourceSettingsDocument(sourceType, sourceFilePath, timestamp, updatedUtcTime);
    }

    /// <inheritdoc cref="TagCombinationListSourceSettingsDocument.TagCombinationListSourceSettingsDocument(TagCombinationListSourceType, string?, RandomSequence?, DateTime)"/>
    public static TagCombinationListSourceSettingsDocument CreateNew(TagCombinationListSourceType sourceType, string? sourceFilePath)
    {
        // A fresh document has no timestamp yet; only the update time is set, to the current UTC
        // time.
        return new TagCombinationListSourceSettingsDocument(sourceType, sourceFilePath, null, DateTime.UtcNow);
    }

    /// <summary>
    /// Create new instance of the document that keeps old timestamp.
    /// </summary>
    /// <param name="document">The original document.</param>
    /// <param name="sourceType">The type of the data source.</param>
    /// <param name="sourceFilePath">The absolute path to the file with source data.</param>
    /// <returns>Documents with original timestamp and upated time set to <see cref="DateTime.UtcNow"/>.</returns>
    public static TagCombinationListSourceSettingsDocument Update(TagCombinationListSourceSettingsDocument document, TagCombinationListSourceType sourceType, string? sourceFilePath)
    {
        // Only the timestamp is carried over from the old document; source type, path and update
        // time are replaced, so the timestamp survives a settings edit.
        return Create(sourceType, sourceFilePath, document.Timestamp, DateTime.UtcNow);
    }
}
