using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>
/// Reads the tag combinations used on a tag timeline, most recently used first, with how often
/// each was used and its latest notes; the given outside tags follow when not used already.
/// </summary>
public class RecentTagsReader
{
    public const int MaxRecentTags = 100;

    private readonly ITimelineService _timelineService;

    public RecentTagsReader(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<GetTagsResponse> GetAsync(string timelinePublishKey, ApprovedTagsContainer approvedTagsContainer,
        RecentTag[] otherTags, CancellationToken cancellationToken)
    {
        var timeline = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.PublishKey == timelinePublishKey);
        if (timeline?.PublicChangeLog == null)
            return GetTagsResponse.Empty;

        var entities = await _timelineService.GetSnapshotAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);

        string[] TagsOf(int groupListId) =>
            (entities.GetValueOrDefault(groupListId)?.NewValues?.GetValue<int[]>("groupIds") ?? [])
            .Select(id => entities.GetValueOrDefault(id)?.NewValues?.GetValue<string>("key"))
            .OfType<string>()
            .ToArray();

        var recent = entities.Values
            .Where(e => e.EntityType == EntityTypes.Activity)
            .Select(a => (Activity: a, Interval: ActivityTimeInterval.FromValues(a.NewValues),
                GroupListId: a.NewValues?.GetValue<int?>("groupListId")))
            .Where(a => a.Interval != null && a.GroupListId != null)
            .GroupBy(a => a.GroupListId!.Value)
            .Select(g =>
            {
                var latest = g.OrderByDescending(a => a.Interval!.Start).First();
                return (Tag: RecentTag.Create(TagsOf(g.Key), latest.Activity.NewValues?.GetValue<string>("notes"), g.Count()),
                    LastUsed: latest.Interval!.Start);
            })
            .Where(t => t.Tag.Tags.Length > 0)
            .OrderByDescending(t => t.LastUsed)
            .Select(t => t.Tag)
            .Take(MaxRecentTags)
            .ToList();

        var known = recent.Select(t => t.Tags.GetDisplayKey()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        recent.AddRange(otherTags.Where(t => known.Add(t.Tags.GetDisplayKey())));

        return new GetTagsResponse(recent.ToArray(), recent.Select(t => approvedTagsContainer.IsApproved(t.Tags)).ToArray());
    }
}
