namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// Compares rules by what they match (timeline, group, title, custom rule, other values), not by
/// id or creation time, so the same rule made twice counts once.
/// </summary>
public class AutoTagRuleValueComparer : IEqualityComparer<AutoTagRule>
{
    public bool Equals(AutoTagRule? x, AutoTagRule? y)
    {
        if (ReferenceEquals(x, y))
            return true;
        if (x is null || y is null)
            return false;
        return x.IsGroupKey == y.IsGroupKey
               && x.Group == y.Group
               && x.Title == y.Title
               && x.CustomRule == y.CustomRule
               && x.Other.ToJson() == y.Other.ToJson()
               && TimelineKey(x.Timeline) == TimelineKey(y.Timeline);
    }

    public int GetHashCode(AutoTagRule obj) =>
        HashCode.Combine(obj.IsGroupKey, obj.Group, obj.Title, obj.CustomRule, obj.Other.ToJson(), TimelineKey(obj.Timeline));

    private static (string?, string?, bool, string?, string?)? TimelineKey(AutoTagRuleTimeline? timeline) =>
        timeline == null ? null : (timeline.SchemaName, timeline.TimelineKey, timeline.IsTimelineKeyGlobal, timeline.Platform, timeline.Other.ToJson());
}
