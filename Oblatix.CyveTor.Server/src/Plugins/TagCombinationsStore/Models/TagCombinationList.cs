/*
 * Models a plugin's tag-combination list in three shapes. TagCombinationList holds parsed
 * combinations. TagCombinationListDocument is the persisted form, with raw Content and a textual
 * Timestamp. TagCombinationListWithContent sits between them, converting to and from the document
 * by formatting and parsing a RandomSequence. Static helpers pack a plugin id and optional ETag
 * into one comma-joined index string and split it back apart.
 */
using Oblatix.CyveTor.Shared;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

public record TagCombinationList(
    int? OwnerId,
    string PluginId,
    StoredTagCombinations TagCombinations,
    string DataTimestamp,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    /// <summary>
    /// A new list has no owner and no timestamp yet. DataTimestamp starts at "0", and
    /// UpdatedUtcTime is read from Clock at creation.
    /// </summary>
    public static TagCombinationList CreateNew(string pluginId, StoredTagCombinations tagCombinations)
    {
        return new TagCombinationList(null, pluginId, tagCombinations, "0", null, Clock.DateTimeUtcNow());
    }
}

public record TagCombinationListDocument
{
    public int? OwnerId { get; set; }

    public required string PluginId { get; set; }

    public required string Content { get; set; }

    public string? ETag { get; set; }

    public string? Timestamp { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    /// <summary>
    /// Used with object initializers, where the compiler then requires PluginId and Content to be
    /// set.
    /// </summary>
    public TagCombinationListDocument()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers skip an initializer, because this constructor assigns
    /// PluginId and Content itself.
    /// </summary>
    [SetsRequiredMembers]
    public TagCombinationListDocument(
        int? ownerId,
        string pluginId,
        string content,
        string? eTag,
        string? timestamp,
        DateTime updatedUtcTime)
    {
        OwnerId = ownerId;
        PluginId = pluginId;
        Content = content;
        ETag = eTag;
        Timestamp = timestamp;
        UpdatedUtcTime = updatedUtcTime;
    }

    public TagCombinationListWithContent CreateFromDocument()
    {
        // The Timestamp text is parsed back into a RandomSequence; CreateDocument does the reverse
        // with Format.
        return new TagCombinationListWithContent(
            OwnerId,
            PluginId,
            Content,
            ETag,
            RandomSequence.Parse(Timestamp),
            UpdatedUtcTime);
    }

    public static string GetComputedIndex(string pluginId, string? eTag)
    {
        // Without an ETag the index is the plugin id alone, and a null id becomes empty. With one
        // it is "id,etag", so ("p1", "e7") gives "p1,e7".
        return eTag == null ? pluginId ?? "" : $"{pluginId},{eTag}";
    }

    public static string GetPluginIdFromComputedIndex(string computedIndex)
    {
        return GetValueFromComputedIndex(computedIndex, 0);
    }

    public static string? GetETagComputedIndex(string computedIndex)
    {
        string value = GetValueFromComputedIndex(computedIndex, 1);

        // An empty ETag part is reported as null, matching GetComputedIndex, which writes no comma
        // for a null ETag.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static string GetValueFromComputedIndex(string computedIndex, int index)
    {
        // Without a comma the whole string is the plugin id and the ETag part is empty, so "p1"
        // yields "p1" and "". With a comma, "p1,e7" splits into "p1" and "e7".
        if (!computedIndex.Contains(','))
        {
            return index == 0 ? computedIndex : "";
        }
        else
        {
            return computedIndex.Split(',')[index];
        }
    }
}

public record TagCombinationListWithContent(
    int? OwnerId,
    string PluginId,
    string Content,
    string? ETag,
    RandomSequence? Timestamp,
    DateTime UpdatedUtcTime)
{
    public static TagCombinationListWithContent CreateNew(
        string pluginId,
        string content,
        string? eTag)
    {
        return new TagCombinationListWithContent(null, pluginId, content, eTag, null, Clock.DateTimeUtcNow());
    }

    public TagCombinationListDocument CreateDocument(int? ownerId)
    {
        // The owner id comes from the caller rather than from this record's OwnerId.
        return new TagCombinationListDocument(
            ownerId,
            PluginId,
            Content,
            ETag,
            Timestamp?.Format(),
            UpdatedUtcTime);
    }
}

public record TagCombinationsDocumentMetadata(int Id, string PluginId, int? OwnerId, string DataTimestamp);
