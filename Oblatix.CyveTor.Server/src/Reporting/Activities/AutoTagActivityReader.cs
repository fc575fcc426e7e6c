/*
 * Builds the activities of an auto-tag timeline. It reads the activities of the timelines the
 * timeline depends on and passes them to AutoTagService. It checks the schema, merges the
 * timeline's settings with defaults and gathers the owner's other timelines. It then asks the
 * settings which of those are dependencies and reads them one after another through
 * AutoTagDependedTimelineActivityReader. Dependency resolution and the service share a local
 * lookup that maps a rule timeline to the matching schema timeline keys, memoised for the duration
 * of the call.
 */
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class AutoTagActivityReader
{
    private readonly ITimelineService _timelineService;
    private readonly IQueryEvaluationService _queryEvaluationService;
    private readonly AutoTagDependedTimelineActivityReader _activityReader;

    public AutoTagActivityReader(ITimelineService timelineService, IQueryEvaluationService queryEvaluationService, AutoTagDependedTimelineActivityReader activityReader)
    {
        _timelineService = timelineService;
        _queryEvaluationService = queryEvaluationService;
        _activityReader = activityReader;
    }

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId, CancellationToken cancellationToken = default)
    {
        // Any timeline whose schema type name differs from the auto-tag schema's is rejected with
        // ArgumentException.
        if (timeline.Schema.Type.Name != ChangeLogSchemas.AutoTag.Type.Name)
            throw new ArgumentException($"Timeline {timeline.TimelineKey} is not of type {ChangeLogSchemas.AutoTag.Type.Name}");

        var autoTagSettings = timeline.GetAutoTagSettings() ?? AutoTagSettings.Default;
        var autoTagPrivateSettings = timeline.GetAutoTagPrivateSettings() ?? AutoTagPrivateSettings.Default;
        var settings = new ClientAutoTagSettings(autoTagSettings, autoTagPrivateSettings, new AutoTagServiceOptions(OnlyAutoTagCheckInOut: false));

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Leaves the auto-tag timeline itself out, so it is never among its own dependencies or
        // schema matches.
        var otherTimelineFromSameOwnerByTimelineKey = timelines.Where(t => t.TimelineKey != timeline.TimelineKey && t.OwnerId == timeline.OwnerId).ToDictionary(t => t.TimelineKey);
        // Stays null when the owner has no timeline of the tags schema, and is passed on as null.
        var tagTimelineKey = otherTimelineFromSameOwnerByTimelineKey.Values.FirstOrDefault(t => t.Schema.Type.Name == "CyveTor/Tags")?.TimelineKey;
        var _timelineKeysByRuleTimeline = new Dictionary<AutoTagRuleTimeline, string[]>();
        var dependentTimelines = settings.GetDependentTimelineKeys(otherTimelineFromSameOwnerByTimelineKey.Keys.ToHashSet(), tagTimelineKey, GetSchemaTimelineKeysFromSameOwner)!
            .Select(GetTimelineByKey)
            .OrderBy(dt => dt.Source != null ? 1 : 0)
            .ToArray();

        var sourceActivitiesByTimelineKey = new Dictionary<string, IAutoTagSourceActivity[]>();
        foreach (var dependentTimeline in dependentTimelines)
        {
            IAutoTagSourceActivity[] sourceActivities = await _activityReader.GetActivitiesAsync(dependentTimeline, fromTime, toTime, cacheId, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            sourceActivitiesByTimelineKey.Add(dependentTimeline.TimelineKey, sourceActivities);
        }

        var autoTagService = new AutoTagService(settings, _queryEvaluationService, GetSchemaTimelineKeysFromSameOwner);
        return autoTagService.GetActivities(sourceActivitiesByTimelineKey, tagTimelineKey);

        string[] GetSchemaTimelineKeysFromSameOwner(AutoTagRuleTimeline ruleTimeline)
        {
            if (!_timelineKeysByRuleTimeline.TryGetValue(ruleTimeline, out var timelineKeys))
            {
                // Schema names are compared ignoring case.
                timelineKeys = otherTimelineFromSameOwnerByTimelineKey.Values.Where(t => t.Schema.Type.Name.EqualsIgnoringCase(ruleTimeline.SchemaName)).Select(t => t.TimelineKey).ToArray();
                _timelineKeysByRuleTimeline.Add(ruleTimeline, timelineKeys);
            }
            return timelineKeys;
        }

        Timeline GetTimelineByKey(string tk)
        {
            return otherTimelineFromSameOwnerByTimelineKey[tk];
        }
    }
}
