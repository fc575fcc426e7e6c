using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// Works out a user's auto tag activities from the activities of the timelines their rules read.
/// <para>
/// Time is cut at every start and end of a matched activity. In each piece: the user's own tag
/// wins when the tags are copied (<see cref="AutoTagSettings.CopyTagsToAutoTags"/>); else the
/// regular auto tags matching it give the name (only the first in order with
/// <see cref="AutoTagSettings.MatchFirst"/>, all combined otherwise; a regular auto tag without a
/// name gives the matched activity's name), with the names of the Prepend and Append auto tags
/// matching it and applying to the first regular one put before and after; billable when any of
/// them is. A piece matched only by Absorb auto tags takes the auto tag of the piece it touches
/// (before it, else after it) when the Absorb auto tag applies to that one. Touching pieces of the
/// same auto tag and name make one activity; gaps up to
/// <see cref="AutoTagSettings.AutoFillInSeconds"/> between two activities of the same name are
/// filled (marked as a conjecture with <see cref="AutoTagSettings.MarkConjecture"/>).
/// </para>
/// Each activity's Other holds "autoTagId" (null for a copied tag), "autoTagSource" (the key of the
/// timeline of the first matched activity) and, for filled gaps, "showConjecture".
/// </summary>
public class AutoTagService
{
    private readonly ClientAutoTagSettings _settings;
    private readonly IQueryEvaluationService _queryEvaluationService;
    private readonly Func<AutoTagRuleTimeline, string[]> _getSchemaTimelineKeys;
    private readonly Dictionary<string, bool> _validQueries = new();

    public AutoTagService(ClientAutoTagSettings settings, IQueryEvaluationService queryEvaluationService, Func<AutoTagRuleTimeline, string[]> getSchemaTimelineKeys)
    {
        _settings = settings;
        _queryEvaluationService = queryEvaluationService;
        _getSchemaTimelineKeys = getSchemaTimelineKeys;
    }

    public ActivityReportActivity[] GetActivities(IReadOnlyDictionary<string, IAutoTagSourceActivity[]> sourceActivitiesByTimelineKey, string? tagTimelineKey)
    {
        var settings = _settings.Settings;
        var sourceKeys = sourceActivitiesByTimelineKey.Keys.Where(k => k != tagTimelineKey).ToHashSet();
        var autoTags = _settings.ActiveAutoTags;
        var ruleKeys = autoTags.SelectMany(a => a.Rules).Distinct()
            .ToDictionary(r => r, r => ClientAutoTagSettings.GetRuleTimelineKeys(r, sourceKeys, _getSchemaTimelineKeys).ToHashSet());

        var hits = new List<Hit>();
        foreach (var timelineKey in sourceKeys)
        {
            foreach (var activity in sourceActivitiesByTimelineKey[timelineKey].Where(a => a.EndTime > a.StartTime))
            {
                for (var order = 0; order < autoTags.Length; order++)
                {
                    var autoTag = autoTags[order];
                    if (autoTag.Rules.Any(r => ruleKeys[r].Contains(timelineKey) && IsMatch(r, activity)))
                        hits.Add(new Hit(autoTag, order, activity, timelineKey));
                }
            }
        }

        var ownTags = settings.CopyTagsToAutoTags && tagTimelineKey != null && sourceActivitiesByTimelineKey.TryGetValue(tagTimelineKey, out var tagActivities)
            ? tagActivities.Where(a => a.EndTime > a.StartTime && !string.IsNullOrWhiteSpace(a.DisplayName)).ToArray()
            : [];

        var bounds = hits.SelectMany(h => new[] { h.Activity.StartTime, h.Activity.EndTime })
            .Concat(ownTags.SelectMany(a => new[] { a.StartTime, a.EndTime }))
            .Select(t => t.UtcDateTime)
            .Distinct()
            .Order()
            .ToArray();

        var pieces = new List<Piece>();
        var absorbing = new List<(int Index, AutoTag[] AutoTags)>();
        for (var i = 0; i + 1 < bounds.Length; i++)
        {
            var (start, end) = (bounds[i], bounds[i + 1]);
            var ownTag = ownTags.FirstOrDefault(a => a.StartTime.UtcDateTime <= start && a.EndTime.UtcDateTime >= end);
            if (ownTag != null)
            {
                pieces.Add(new Piece(start, end, ownTag.DisplayName, ownTag.Notes, null, null, tagTimelineKey, ownTag.Color, ownTag.StartTime.Offset, false));
                continue;
            }

            var covering = hits.Where(h => h.Activity.StartTime.UtcDateTime <= start && h.Activity.EndTime.UtcDateTime >= end).OrderBy(h => h.Order).ToArray();
            var piece = CreatePiece(start, end, covering);
            if (piece != null)
            {
                pieces.Add(piece);
            }
            else if (covering.Any(h => h.AutoTag.AutoTagType == AutoTagType.Absorb))
            {
                absorbing.Add((pieces.Count, covering.Where(h => h.AutoTag.AutoTagType == AutoTagType.Absorb).Select(h => h.AutoTag).Distinct().ToArray()));
                pieces.Add(new Piece(start, end, string.Empty, null, null, null, null, null, TimeSpan.Zero, false) { IsAbsorbing = true });
            }
        }

        Absorb(pieces, absorbing);
        var merged = Merge(pieces.Where(p => !p.IsAbsorbing));
        if (settings.AutoFillInSeconds is > 0)
            merged = Merge(Fill(merged, TimeSpan.FromSeconds(settings.AutoFillInSeconds.Value), settings.MarkConjecture));
        return CreateActivities(merged);
    }

    private Piece? CreatePiece(DateTime start, DateTime end, Hit[] covering)
    {
        var regular = covering.Where(h => h.AutoTag.AutoTagType == AutoTagType.Regular).ToArray();
        if (regular.Length == 0)
            return null;
        if (_settings.Settings.MatchFirst)
            regular = regular.Where(h => h.AutoTag == regular[0].AutoTag).ToArray();

        var primary = regular[0];
        var modifiers = covering
            .Where(h => h.AutoTag.AutoTagType is AutoTagType.Append or AutoTagType.Prepend && AppliesTo(h.AutoTag, primary.AutoTag.Name))
            .ToArray();
        var prepended = modifiers.Where(h => h.AutoTag.AutoTagType == AutoTagType.Prepend).Select(h => h.AutoTag.Name);
        var appended = modifiers.Where(h => h.AutoTag.AutoTagType == AutoTagType.Append).Select(h => h.AutoTag.Name);
        var names = regular.SelectMany(h => string.IsNullOrWhiteSpace(h.AutoTag.Name) ? [h.Activity.DisplayName.Replace(',', ' ')] : new[] { h.AutoTag.Name });
        var tags = TagUtil.GetAllSingleTagsInSingleCasing(prepended.Concat(names).Concat(appended));
        if (tags.Length == 0)
            return null;
        if (regular.Concat(modifiers).Any(h => h.AutoTag.IsBillable) && !tags.Contains(TagLabels.Billable, StringComparer.OrdinalIgnoreCase))
            tags = [.. tags, TagLabels.Billable];

        var used = regular.Concat(modifiers).ToArray();
        var notes = used.Select(h => h.AutoTag.Notes);
        if (_settings.Settings.AppendRuleData)
            notes = notes.Concat(used.Select(h => RuleData(h.Activity)));

        return new Piece(start, end, tags.GetDisplayKey(), NotesUtil.CombineNotes(notes), primary.AutoTag.Id, primary.AutoTag.Name, primary.TimelineKey,
            "#" + primary.AutoTag.Color.ToRgbString(), primary.Activity.StartTime.Offset, false);
    }

    private static string RuleData(IAutoTagSourceActivity activity)
    {
        var data = string.IsNullOrEmpty(activity.GroupDisplayName) || activity.GroupDisplayName == activity.DisplayName
            ? activity.DisplayName
            : activity.GroupDisplayName + " - " + activity.DisplayName;
        return activity.TrackedProperties.IsEmpty ? data : data + " (" + activity.TrackedProperties + ")";
    }

    /// <summary>Whether an Append, Prepend or Absorb auto tag acts on the regular auto tag named <paramref name="targetName"/>.</summary>
    private static bool AppliesTo(AutoTag modifier, string? targetName)
    {
        var selected = targetName != null && modifier.ApplyToTheseAutoTags.Contains(targetName, StringComparer.OrdinalIgnoreCase);
        return modifier.ApplyTo switch
        {
            ApplyTo.Selected => selected,
            ApplyTo.NotSelected => !selected,
            _ => true,
        };
    }

    /// <summary>Absorbing pieces take the auto tag piece touching them, before them first, then after them.</summary>
    private static void Absorb(List<Piece> pieces, List<(int Index, AutoTag[] AutoTags)> absorbing)
    {
        var pending = absorbing.ToDictionary(a => a.Index, a => a.AutoTags);
        foreach (var index in pending.Keys.Order())
            TryAbsorb(pieces, pending, index, index - 1);
        foreach (var index in pending.Keys.OrderDescending())
            TryAbsorb(pieces, pending, index, index + 1);
    }

    private static void TryAbsorb(List<Piece> pieces, Dictionary<int, AutoTag[]> pending, int index, int neighbourIndex)
    {
        if (!pieces[index].IsAbsorbing || neighbourIndex < 0 || neighbourIndex >= pieces.Count)
            return;
        var piece = pieces[index];
        var neighbour = pieces[neighbourIndex];
        var touches = neighbour.End == piece.Start || neighbour.Start == piece.End;
        if (neighbour.IsAbsorbing || neighbour.AutoTagId == null || !touches)
            return;
        if (pending[index].Any(a => AppliesTo(a, neighbour.AutoTagName)))
            pieces[index] = neighbour with { Start = piece.Start, End = piece.End, IsAbsorbing = false };
    }

    /// <summary>Touching pieces of the same name, auto tag, source and conjecture become one; their notes are combined.</summary>
    private static List<Piece> Merge(IEnumerable<Piece> pieces)
    {
        var result = new List<Piece>();
        foreach (var piece in pieces.OrderBy(p => p.Start))
        {
            var last = result.Count > 0 ? result[^1] : null;
            if (last != null && last.End == piece.Start && last.Name == piece.Name && last.AutoTagId == piece.AutoTagId
                && last.Source == piece.Source && last.IsConjecture == piece.IsConjecture)
            {
                result[^1] = last with { End = piece.End, Notes = NotesUtil.CombineNotes([last.Notes, piece.Notes]) };
            }
            else
            {
                result.Add(piece);
            }
        }

        return result;
    }

    /// <summary>Gaps up to <paramref name="maxGap"/> between two activities of the same name get that name.</summary>
    private static IEnumerable<Piece> Fill(List<Piece> pieces, TimeSpan maxGap, bool markConjecture)
    {
        for (var i = 0; i < pieces.Count; i++)
        {
            yield return pieces[i];
            if (i + 1 < pieces.Count)
            {
                var gap = pieces[i + 1].Start - pieces[i].End;
                if (gap > TimeSpan.Zero && gap <= maxGap && pieces[i + 1].Name == pieces[i].Name)
                    yield return pieces[i] with { Start = pieces[i].End, End = pieces[i + 1].Start, IsConjecture = markConjecture };
            }
        }
    }

    private static ActivityReportActivity[] CreateActivities(List<Piece> pieces)
    {
        var groupLists = new Dictionary<string, ReportGroupList>();
        var groups = new Dictionary<string, ReportGroup>(StringComparer.OrdinalIgnoreCase);
        var activities = new List<ActivityReportActivity>();
        foreach (var piece in pieces)
        {
            if (!groupLists.TryGetValue(piece.Name, out var groupList))
            {
                var tags = piece.Name.GetAllSingleTagsInSingleCasingFromTagCombination();
                groupList = new ReportGroupList
                {
                    GroupListId = groupLists.Count + 1,
                    ReportGroupType = (byte)ReportGroupType.Tags,
                    Key = piece.Name,
                    KeyHash = piece.Name.GetHashAsBase64String(),
                    Name = piece.Name,
                    Color = piece.Color,
                    IsBillable = TagLabels.IsBillable(piece.Name),
                    Groups = tags.Select(tag => groups.TryGetValue(tag, out var group) ? group : groups[tag] = new ReportGroup
                    {
                        GroupId = groups.Count + 1,
                        ReportGroupType = (byte)ReportGroupType.Tag,
                        Key = tag,
                        KeyHash = tag.GetHashAsBase64String(),
                        Name = tag,
                    }).ToArray(),
                };
                groupList.GroupIds = groupList.Groups.Select(g => g.GroupId).ToArray();
                groupLists.Add(piece.Name, groupList);
            }

            var other = new Dictionary<string, object?> { ["autoTagId"] = piece.AutoTagId, ["autoTagSource"] = piece.Source };
            if (piece.IsConjecture)
                other["showConjecture"] = true;
            activities.Add(new ActivityReportActivity
            {
                ActivityId = activities.Count + 1,
                Name = piece.Name,
                Notes = string.IsNullOrEmpty(piece.Notes) ? null : piece.Notes,
                IsActive = true,
                IsBillable = groupList.IsBillable,
                StartTime = new DateTimeOffset(piece.Start, TimeSpan.Zero).ToOffset(piece.Offset),
                EndTime = new DateTimeOffset(piece.End, TimeSpan.Zero).ToOffset(piece.Offset),
                GroupListId = groupList.GroupListId,
                GroupList = groupList,
                Other = other,
            });
        }

        return activities.ToArray();
    }

    private bool IsMatch(AutoTagRule rule, IAutoTagSourceActivity activity)
    {
        if (!string.IsNullOrWhiteSpace(rule.Group)
            && !string.Equals(rule.IsGroupKey ? activity.GroupKey : activity.GroupDisplayName, rule.Group.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(rule.Title)
            && !activity.DisplayName.Contains(rule.Title.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrWhiteSpace(rule.CustomRule))
            return true;
        if (!_validQueries.TryGetValue(rule.CustomRule, out var isValid))
            _validQueries[rule.CustomRule] = isValid = _queryEvaluationService.IsValid(rule.CustomRule, out _);
        return isValid && _queryEvaluationService.IsSatisfiedBy(rule.CustomRule, activity);
    }

    private sealed record Hit(AutoTag AutoTag, int Order, IAutoTagSourceActivity Activity, string TimelineKey);

    private sealed record Piece(
        DateTime Start,
        DateTime End,
        string Name,
        string? Notes,
        string? AutoTagId,
        string? AutoTagName,
        string? Source,
        string? Color,
        TimeSpan Offset,
        bool IsConjecture)
    {
        public bool IsAbsorbing { get; init; }
    }
}
