using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// The timelines a rule reads. With a global timeline key (an external timeline, the same on every
/// device) only that timeline; otherwise every timeline of the owner with the schema
/// <see cref="SchemaName"/> (e.g. "CyveTor/Applications"). Platform is the operating system the
/// rule was made on; the server does not know its timelines' platforms and does not filter by it.
/// </summary>
public record AutoTagRuleTimeline(
    string SchemaName,
    string? TimelineKey,
    bool IsTimelineKeyGlobal,
    string? Platform,
    ReadOnlyJsonObject Other)
{
    /// <summary>The local timelines of a schema on a platform.</summary>
    public static AutoTagRuleTimeline CreateLocal(string schemaName, string? platform) =>
        new(schemaName, null, false, platform, new ReadOnlyJsonObject());

    public static AutoTagRuleTimeline CreateNew(string schemaName, string? timelineKey, bool isTimelineKeyGlobal) =>
        new(schemaName, timelineKey, isTimelineKeyGlobal, null, new ReadOnlyJsonObject());

    /// <summary>True when the rule reads one timeline by its key rather than all of its schema.</summary>
    public bool IsSingleTimeline => IsTimelineKeyGlobal && !string.IsNullOrEmpty(TimelineKey);
}
