using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using EntityTypes = Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema.EntityTypes;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities from the activity reports, after bringing the reports of the timelines read up
/// to date.
/// </summary>
public class ReportActivityReader : IActivityReader
{
    private readonly IActivityReportDatabase _database;
    private readonly ReportService _reportService;
    private readonly ITimelineService _timelineService;

    public ReportActivityReader(IActivityReportDatabase database, ReportService reportService, ITimelineService timelineService)
    {
        _database = database;
        _reportService = reportService;
        _timelineService = timelineService;
    }

    public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await _reportService.UpdateReportsAsync(GetTimelineKeys(query), cancellationToken).ConfigureAwait(false);
        await foreach (var activity in _database.GetActivitiesAsync(query, cancellationToken).ConfigureAwait(false))
        {
            if (options.Filter == null || options.Filter(activity))
                yield return activity;
        }
    }

    public async Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CreateActivityBatchOptions options,
        CancellationToken cancellationToken = default)
    {
        var result = new ActivityReaderResult();
        await foreach (var activity in GetAsync(query, GetActivitiesOptions.Default with { Translate = options.Translate }, cancellationToken)
                           .ConfigureAwait(false))
            result.Add(activity);
        return result;
    }

    /// <summary>
    /// The activities created or changed after UpdatedAfterChangeId, and the ids of the activities,
    /// groups, group lists and folders deleted since then (from the timeline's changes).
    /// </summary>
    public async Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken = default)
    {
        await _reportService.UpdateReportsAsync([query.TimelineKey], cancellationToken).ConfigureAwait(false);
        var result = await _database.GetUpdatesAsync(query, options.MaxCount, cancellationToken).ConfigureAwait(false);

        var changes = await _timelineService.GetNewPublicChangesAsync(query.TimelineKey, query.UpdatedAfterChangeId, int.MaxValue, cancellationToken)
            .ConfigureAwait(false);
        foreach (var change in changes.Changes.Where(c => c.ChangeType == ChangeType.Delete))
        {
            if (query.UpdatedUntilChangeId != null && change.ChangeId.Sequence > query.UpdatedUntilChangeId.Sequence)
                continue;
            switch (change.EntityType)
            {
                case EntityTypes.Activity:
                    result.DeletedActivityIds.Add(change.EntityId);
                    result.CreatedOrUpdatedActivities.Remove(change.EntityId);
                    break;
                case EntityTypes.Group:
                    result.DeletedGroupIds.Add(change.EntityId);
                    result.CreatedOrUpdatedGroups.Remove(change.EntityId);
                    break;
                case EntityTypes.GroupList:
                    result.DeletedGroupListIds.Add(change.EntityId);
                    result.CreatedOrUpdatedGroupLists.Remove(change.EntityId);
                    break;
                case EntityTypes.Folder:
                    result.DeletedFolderIds.Add(change.EntityId);
                    result.CreatedOrUpdatedFolders.Remove(change.EntityId);
                    break;
            }
        }

        return result;
    }

    private static IEnumerable<string> GetTimelineKeys(GetActivitiesQuery query) => query switch
    {
        GetActivitiesQuery.General general => general.TimelineKeys,
        GetActivitiesQuery.ByActivityId byId => [byId.TimelineKey],
        GetActivitiesQuery.LastCreated lastCreated => [lastCreated.TimelineKey],
        _ => [],
    };
}
