/*
 * Defines the records for an auto-tag replacement rule and its timeline, plus a comparer that
 * matches rules by their content. Id, CreatedUtc and CreatedUtcDisplay play no part in equality,
 * so copies of one rule created at different times compare equal.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record ReplaceAutoTagRuleModel(
    string Id,
    ReplaceAutoTagRuleTimelineModel Timeline,
    bool IsGroupKey,
    string Group,
    string Title,
    string CustomRule,
    string OtherJson,
    DateTime CreatedUtc,
    string CreatedUtcDisplay);

public record ReplaceAutoTagRuleTimelineModel(
    string SchemaName,
    string TimelineKey,
    bool IsTimelineKeyGlobal,
    string Platform,
    string OtherJson);

public class ReplaceAutoTagRuleModelComparer : IEqualityComparer<ReplaceAutoTagRuleModel>
{
    /// <summary>
    /// Two nulls compare equal, because every lifted comparison sees null on both sides. A null
    /// against a non-null rule is unequal, because IsGroupKey then compares null with a bool.
    /// </summary>
    public bool Equals(ReplaceAutoTagRuleModel? x, ReplaceAutoTagRuleModel? y)
    {
        return
            x?.Group == y?.Group
         && x?.Title == y?.Title
         && x?.CustomRule == y?.CustomRule
         && x?.IsGroupKey == y?.IsGroupKey
         && x?.OtherJson == y?.OtherJson
         && x?.Timeline.SchemaName == y?.Timeline.SchemaName
         && x?.Timeline.TimelineKey == y?.Timeline.TimelineKey
         && x?.Timeline.IsTimelineKeyGlobal == y?.Timeline.IsTimelineKeyGlobal
         && x?.Timeline.Platform == y?.Timeline.Platform
         && x?.Timeline.OtherJson == y?.Timeline.OtherJson;
    }

    /// <summary>
    /// The five timeline fields are folded into one value first because HashCode.Combine accepts at
    /// most eight arguments. It hashes the same fields Equals compares, so equal rules get equal
    /// hashes.
    /// </summary>
    public int GetHashCode(ReplaceAutoTagRuleModel obj)
    {
        return HashCode.Combine(
            obj?.Group,
            obj?.Title,
            obj?.CustomRule,
            obj?.IsGroupKey,
            obj?.OtherJson,
            HashCode.Combine(
                obj?.Timeline.SchemaName,
                obj?.Timeline.TimelineKey,
                obj?.Timeline.IsTimelineKeyGlobal,
                obj?.Timeline.Platform,
                obj?.Timeline.OtherJson));
    }
}
