using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// One rule of an auto tag: it matches an activity of its <see cref="Timeline"/> (any timeline when
/// null) whose group is <see cref="Group"/> (the group's key when <see cref="IsGroupKey"/>, else its
/// display name; ignoring case), whose name contains <see cref="Title"/> (ignoring case) and which
/// satisfies the query <see cref="CustomRule"/>. Empty parts are not tested, so a rule with none
/// matches every activity of its timelines; an invalid query matches nothing.
/// </summary>
public record AutoTagRule(
    string Id,
    AutoTagRuleTimeline? Timeline,
    bool IsGroupKey,
    string? Group,
    string? Title,
    string? CustomRule,
    DateTime CreatedUtc,
    ReadOnlyJsonObject Other)
{
    public static AutoTagRule CreateNew(AutoTagRuleTimeline? timeline, bool isGroupKey, string? group, string? title, string? customRule) =>
        new(Guid.NewGuid().ToString(), timeline, isGroupKey, group, title, customRule, Clock.DateTimeUtcNow(), new ReadOnlyJsonObject());
}
