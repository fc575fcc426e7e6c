/*
 * Serves the V3 HTTP API for one timeline's activities. GET returns one of three reads: every
 * activity in a time window, the changes made after a client-supplied change position, or the N
 * most recently created activities. POST and PUT save tag activities, and only on server tag
 * timelines. DELETE removes one activity. Each read ends in V3TimelineResource.Create with the
 * owner, the update state, the entity resources and whether the caller has edit access. Each write
 * first calls LockTimelineForEditContentAsync, which returns a disposable holder that owns a
 * per-timeline lock, and then builds its response through CreateEditTagResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Every action runs under the route's timeline key, and [Authorize] applies to all of them, so
/// each call needs an authenticated user.
/// </summary>
[Route("api/timelines/{timelineKey}/activities")]
[Authorize]
public class V3ActivitiesController : Controller
{
    private readonly ErrorHelper _errorHelper;
    private readonly IUserDatabase _userDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IUris _uris;
    private readonly IActivityReader _activityReader;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly TagService _tagService;
    private readonly TimelineLockService _timelineLockService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TimelineSourceRegistry _timelineSourceRegistry;
    private readonly AutoTagActivityReader _autoTagActivityReader;
    private readonly ActivityService _activityService;
    /// <summary>
    /// Limits two things: how far behind the timeline an incremental GET may be, and how many
    /// activities a last-created request may return.
    /// </summary>
    private const int MaxChanges = 1000;

    public V3ActivitiesController(
        ErrorHelper errorHelper,
        IUserDatabase userDatabase,
        IActivityReportDatabase activityReportDatabase,
        IUris uris,
        IActivityReader activityReader,
        IUserAccessor userAccessor,
        TimelineHandlerHelper timelineHandlerHelper,
        TagService tagService,
        TimelineLockService timelineLockService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        ServerTagTimelineService serverTagTimelineService,
        TimelineSourceRegistry timelineSourceRegistry,
        AutoTagActivityReader autoTagActivityReader,
        ActivityService activityService)
    {
        _errorHelper = errorHelper;
        _userDatabase = userDatabase;
        _activityReportDatabase = activityReportDatabase;
        _uris = uris;
        _activityReader = activityReader;
        _userAccessor = userAccessor;
        _timelineHandlerHelper = timelineHandlerHelper;
        _tagService = tagService;
        _timelineLockService = timelineLockService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
        _timelineSourceRegistry = timelineSourceRegistry;
        _autoTagActivityReader = autoTagActivityReader;
        _activityService = activityService;
    }

    /// <summary>
    /// Carries what each per-source branch hands back to GetAllActivitiesAsync. The auto-tag and
    /// external branches give a null update state, a null position and false edit access.
    /// </summary>
    private record GetAllActivitiesResult(
        V3EntityResource[] Entities,
        string? UpdateState,
        RandomSequence? ReportSubscriptionPosition,
        bool HasEditContentAccess);

    /// <summary>
    /// lastCreated takes priority. When it is given, fromTime, toTime and updatedAfterTimestamp are
    /// all ignored.
    /// </summary>
    [HttpGet, ApiVersion(3)]
    public async Task<object> Get(string timelineKey, DateTimeOffset? fromTime, DateTimeOffset? toTime, string? updatedAfterTimestamp,
        int? lastCreated, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read,
                IncludeTimelineSourceType.All, cancellationToken);
            
            // Both checks give the same validation error, so the caller can't tell which one
            // failed.
            if (!IncludeTimelineSourceType.All.Includes(result.Timeline))
            {
                throw new OperationValidationException("Cannot get activities for timeline " + timelineKey);
            }

            if (!result.Timeline.CanGetActivitiesFromTimelineWithViewAccess(_userAccessor))
            {
                throw new OperationValidationException("Cannot get activities for timeline " + timelineKey);
            }

            // A null result sends the request down the full-window path below.
            var updatedAfterChangeId = RandomSequence.Parse(updatedAfterTimestamp);

            if (lastCreated == null)
            {
                if (fromTime == null)
                {
                    return StatusCode(400, "Missing fromTime.");
                }

                if (toTime == null)
                {
                    return StatusCode(400, "Missing toTime.");
                }

                // Private timelines and auto-tag timelines always get the full window, even when
                // the client sent a change position. Only the other timelines are served
                // incremental updates.
                if (updatedAfterChangeId == null || result.Timeline.IsTimelinePrivate() || result.Timeline.Schema.Type.Name == "CyveTor/AutoTags")
                {
                    var activityResult = await GetAllActivitiesAsync(result.Timeline, result.TimelineEnvironment,
                        fromTime.Value.DateTime,
                        toTime.Value.DateTime, cancellationToken);

                    return activityResult;
                }

                // Example: the last change sequence is 5200 and the client sent 4100. The gap is
                // 1100, which is more than 1000, so the request gets 403 instead of an update
                // list.
                if (result.Timeline.GetLastChangeId().Sequence - updatedAfterChangeId.Sequence > MaxChanges)
                {
                    return StatusCode(403, "Too many changes on server.");
                }
                
                var updatedActivityResult = await GetUpdatedActivitiesAsync(result.Timeline, result.TimelineEnvironment,
                    fromTime.Value.DateTime,
                    toTime.Value.DateTime, updatedAfterChangeId, cancellationToken);
                
                return updatedActivityResult;
            }

            var lastCreatedActivityResult = await GetLastCreatedActivitiesAsync(result.Timeline, result.TimelineEnvironment,
                lastCreated.Value,
                cancellationToken);

            return lastCreatedActivityResult;
        }
        catch (Exception e) when (!e.IsCancelledBy(cancellationToken))
        {
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineKey, cancellationToken));
            throw;
        }
    }
    
    private async Task<V3TimelineResource> GetLastCreatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, int lastCreated, CancellationToken cancellationToken)
    {
        // Clamps the request to the range 1 to MaxChanges: 0 or -5 becomes 1, 25 stays 25, and
        // 5000 becomes 1000.
        var lastChanges = Math.Max(1, Math.Min(lastCreated, MaxChanges));
        // The report is looked up by the publish key. If there is none, the result stays an empty
        // ActivityReaderResult, and the response carries timeline data with no entities.
        var publisherClient = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        // Single() throws if the owner lookup returns no user or more than one.
        var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

        var activitiesAfterUpdate = new ActivityReaderResult();

        if (publisherClient != null)
        {
            var activityQuery = new GetActivitiesQuery.LastCreated(timeline.TimelineKey, lastChanges);
            activitiesAfterUpdate = await _activityReader.GetBatchAsync(activityQuery,
                CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);
        }

        var entityResources = GetResources(activitiesAfterUpdate);
        
        // The timeline is reloaded with its public change log so that IsUpdating can be read for
        // the update state.
        var timelineAfterUpdate = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLog, CancellationToken.None);

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

        var canEdit = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);
        
        // The three nulls fill the window and position slots, which the full-window read fills
        // with fromTime, toTime and the report position.
        return V3TimelineResource.Create(_uris, _userAccessor, owner, timeline, timelineEnvironment,
            TimelineUpdateState.Get(timelineAfterUpdate.IsUpdating), V3TimelinePropertyResource.CreateDefault, entityResources, null, null, null,
            isServerTagTimeline, canEdit);
    }

    private async Task<V3TimelineResource> GetAllActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime,
        CancellationToken cancellationToken)
    {
        var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId)).Single();

        GetAllActivitiesResult result;
        // Order matters here. The auto-tag schema is checked first, so such a timeline goes that
        // way whatever its Source. Otherwise a null Source means a local timeline and a set Source
        // means an external one.
        if (timeline.Schema.Type.Name == "CyveTor/AutoTags")
        {
            result = await GetAllActivitiesForAutoTagTimelineAsync(timeline, fromTime, toTime, cancellationToken);
        }
        else if (timeline.Source == null)
        {
            result = await GetAllActivitiesForLocalSourceTimelineAsync(timeline, timelineEnvironment, fromTime, toTime, cancellationToken);
        }
        else
        {
            result = await GetAllActivitiesForExternalSourceTimelineAsync(timeline, fromTime, toTime, cancellationToken);
        }
        
        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

        return V3TimelineResource.Create(_uris, _userAccessor, owner, timeline, timelineEnvironment,
            result.UpdateState, V3TimelinePropertyResource.CreateDefault, result.Entities,
            fromTime, toTime, result.ReportSubscriptionPosition, isServerTagTimeline,
            result.HasEditContentAccess);
    }

    private async Task<GetAllActivitiesResult> GetAllActivitiesForAutoTagTimelineAsync(Timeline timeline, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        // The window is converted to DateTimeSeconds before the auto-tag reader is queried. No
        // further query filter is passed.
        var activities = await _autoTagActivityReader.GetActivitiesAsync(
            timeline,
            (DateTimeSeconds)fromTime,
            (DateTimeSeconds)toTime,
            query: null,
            cancellationToken).ConfigureAwait(false);

        // Auto-tag results carry no update state and no position, and they report no edit access.
        return new GetAllActivitiesResult(GetResources(activities).ToArray(), null, null, false);
    }

    private async Task<GetAllActivitiesResult> GetAllActivitiesForLocalSourceTimelineAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        // Rejects timelines without a public change log before any report lookup happens.
        if (timeline.PublicChangeLog == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not local source timeline.");
        }

        var publisherClient = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        var activities = new ActivityReaderResult();
        // Without a report, activities stay empty, and the position returned below is null.
        if (publisherClient != null)
        {
            // Queries the single timeline key over the requested window.
            var activityQuery = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime, null);
            activities = await _activityReader.GetBatchAsync(activityQuery,
                CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);
        }

        var entityResources = GetResources(activities);

        // Reloads with the public change log and external data, only to read IsUpdating.
        var timelineWithChangeLog = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLogAndExternal, CancellationToken.None);
        var hasEditContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);
        
        // The report position goes into the same resource slot that GetUpdatedActivitiesAsync
        // fills, and Get parses updatedAfterTimestamp into a sequence of the same type and
        // compares it against the report position.
        return new GetAllActivitiesResult(entityResources, TimelineUpdateState.Get(timelineWithChangeLog.IsUpdating), publisherClient?.SubscriptionPosition, hasEditContentAccess);
    }

    private async Task<GetAllActivitiesResult> GetAllActivitiesForExternalSourceTimelineAsync(Timeline timeline, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        // Repeats the branch condition from GetAllActivitiesAsync, so this method also rejects
        // local timelines when it is called directly.
        if (timeline.Source == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not external source timeline.");
        }

        // The reader is chosen by source name. A name with no registered reader gives a validation
        // error.
        var externalSourceActivityReader = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
        if (externalSourceActivityReader == null)
        {
            throw new OperationValidationException("ExternalActivitySource does not exists for timeline source " + timeline.Source.Name);
        }
    
        var externalSourceActivities = await externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cancellationToken).ConfigureAwait(false);

        // Gives groups and activities ids from one shared counter that starts at 1 on each call,
        // so the ids hold only within one response. Each group is emitted just before the first
        // activity that refers to it. Example: activities A and B in g1 and C in g2 give g1=1, A=2
        // (group 1), B=3 (group 1), g2=4, C=5 (group 4).
        static IEnumerable<V3EntityResource> GetResources(ExternalSourceActivity[] externalSourceActivities)
        {   
            var groupIds = new Dictionary<string, int>();
            var activityIds = 0;
            foreach (var externalSourceActivity in externalSourceActivities)
            {
                if (!groupIds.TryGetValue(externalSourceActivity.Group.GroupId, out var groupId))
                {
                    groupId = ++activityIds;
                    groupIds.Add(externalSourceActivity.Group.GroupId, groupId);

                    yield return
                        V3EntityResource.CreateReportGroupEntityResource(
                            externalSourceActivity.Group,
                            groupId);
                }

                yield return V3EntityResource.CreateReportActivityEntityResource(
                    externalSourceActivity, ++activityIds, groupId);
            }
        }

        // ToArray runs the lazy iterator exactly once, so the ids are assigned once.
        var entities = GetResources(externalSourceActivities).ToArray();

        return new GetAllActivitiesResult(entities, null, null, false);
    }

    /// <summary>
    /// Lazily emits all activities first, then each group list once by GroupListId, then each group
    /// across all lists once by GroupId. DistinctBy keeps the first occurrence of each.
    /// </summary>
    private static IEnumerable<V3EntityResource> GetResources(
        ActivityReportActivity[] activities)
    {
        foreach (var reportActivity in activities)
        {
            yield return V3EntityResource.CreateReportActivityEntityResource(reportActivity);
        }

        foreach (var reportGroupList in activities.Select(a => a.GroupList).DistinctBy(a => a.GroupListId))
        {
            yield return V3EntityResource.CreateReportGroupListEntityResource(reportGroupList);
        }

        foreach (var reportGroup in activities.SelectMany(a => a.GroupList.Groups).DistinctBy(a => a.GroupId))
        {
            yield return V3EntityResource.CreateReportGroupEntityResource(reportGroup);
        }
    }

    /// <summary>
    /// Builds the array in a fixed order: activities, group lists, groups, folders. It takes the
    /// .Value of each entry, and an empty result gives an empty array.
    /// </summary>
    private static V3EntityResource[] GetResources(ActivityReaderResult activities)
    {
        List<V3EntityResource> entityResources = new();

        entityResources.AddRange(activities.Activities.Select(d => V3EntityResource.CreateReportActivityEntityResource(d.Value)));
        entityResources.AddRange(activities.GroupLists.Select(e => V3EntityResource.CreateReportGroupListEntityResource(e.Value)));
        entityResources.AddRange(activities.Groups.Select(f => V3EntityResource.CreateReportGroupEntityResource(f.Value)));
        entityResources.AddRange(activities.Folders.Select(g => V3EntityResource.CreateReportFolderEntityResource(g.Value)));
        return entityResources.ToArray();
    }

    private async Task<V3TimelineResource> GetUpdatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime,
        RandomSequence updatedAfterChangeId, CancellationToken cancellationToken)
    {
        // The report holds the current subscription position, which bounds the range of updates
        // fetched below.
        var publisherClient = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        // Owner lookup uses CancellationToken.None and, like the others, throws unless exactly one
        // user matches.
        var owner = (await _userDatabase.GetUsersAsync(System.Threading.CancellationToken.None, timeline.OwnerId)).Single();

        var timelineAfterUpdate = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLog, CancellationToken.None);

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

        var hasEditContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

        // No report, or a report position not past the client's, means nothing new. Example: the
        // client and the report are both at 4100. The response then has null entities and echoes
        // the client's own position back.
        if (publisherClient == null || publisherClient.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
        {
            return V3TimelineResource.Create(_uris, _userAccessor, owner, timeline, timelineEnvironment,
                TimelineUpdateState.Get(timelineAfterUpdate.IsUpdating),
                V3TimelinePropertyResource.CreateDefault,
                null,
                fromTime, toTime,
                updatedAfterChangeId,
                isServerTagTimeline,
                hasEditContentAccess);
        }

        // Fetches the changes between the client's position and the report's current position,
        // limited to the requested window.
        var result = await _activityReader.GetUpdatesAsync(
            new GetUpdatesQuery(timeline.TimelineKey, updatedAfterChangeId, publisherClient.SubscriptionPosition, fromTime, toTime, false),
            GetUpdatesOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);

        List<V3EntityResource> entityResources = new List<V3EntityResource>();

        // Creations and updates come first (activities, groups, group lists, folders), then
        // deletions (activities, folders, group lists, groups). This order differs from the full
        // read, which puts group lists before groups.
        result.CreatedOrUpdatedActivities.Each(a => entityResources.Add(V3EntityResource.CreateReportActivityEntityResource(a.Value)));
        result.CreatedOrUpdatedGroups.Each(f => entityResources.Add(V3EntityResource.CreateReportGroupEntityResource(f.Value)));
        result.CreatedOrUpdatedGroupLists.Each(e => entityResources.Add(V3EntityResource.CreateReportGroupListEntityResource(e.Value)));
        result.CreatedOrUpdatedFolders.Each(g => entityResources.Add(V3EntityResource.CreateReportFolderEntityResource(g.Value)));
        result.DeletedActivityIds.Each(d => entityResources.Add(V3EntityResource.CreateDeletedReportActivityEntityResource(d)));
        result.DeletedFolderIds.Each(g => entityResources.Add(V3EntityResource.CreateDeletedFolderEntityResource(g)));
        result.DeletedGroupListIds.Each(x => entityResources.Add(V3EntityResource.CreateDeletedReportGroupListEntityResource(x)));
        result.DeletedGroupIds.Each(y => entityResources.Add(V3EntityResource.CreateDeletedReportGroupEntityResource(y)));
        
        return V3TimelineResource.Create(_uris, _userAccessor, owner, timeline, timelineEnvironment,
            TimelineUpdateState.Get(timelineAfterUpdate.IsUpdating),
            V3TimelinePropertyResource.CreateDefault,
            entityResources.ToArray(),
            fromTime, toTime,
            publisherClient.SubscriptionPosition,
            isServerTagTimeline,
            hasEditContentAccess);
    }

    /// <summary>
    /// Owns the timeline lock together with the data loaded while it was held. Disposing the holder
    /// is the only way it releases the lock, so callers hold it in a using.
    /// </summary>
    private class EditTimelineContentLock : IDisposable
    {
        private readonly SingleTimelineLock _lock;

        public Timeline Timeline { get; }

        public TimelineEnvironment TimelineEnvironment { get; }

        public Report? Report { get; }
        
        /// <summary>
        /// Null when the caller owns the timeline, otherwise the caller's username. It is passed as
        /// the creator of changes.
        /// </summary>
        public string? CreatedBy { get; }

        public EditTimelineContentLock(SingleTimelineLock @lock, TimelineEnvironment timelineEnvironment, Report? report, string? createdBy)
        {
            _lock = @lock;
            Timeline = @lock.Timeline;
            TimelineEnvironment = timelineEnvironment;
            Report = report;
            CreatedBy = createdBy;
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }

    /// <summary>
    /// The steps run in this order: take the lock, run the optional validator, load the
    /// environment, assert edit-content access, check the expected change id, load the report and
    /// work out the creator. If any step after the lock fails, the lock is disposed before the
    /// exception is rethrown. On success, ownership of the lock passes to the caller.
    /// </summary>
    private async Task<EditTimelineContentLock> LockTimelineForEditContentAsync(string timelineKey, string? expectedLastChangeId, Action<Timeline>? validateTimeline = null)
    {
        SingleTimelineLock timelineLock;
        try
        {
            // Waits up to 10 seconds for the lock and ignores request cancellation. A missing
            // timeline becomes a NotFoundException.
            timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), CancellationToken.None);
        }
        catch (TimelineNotFoundException e)
        {
            throw new NotFoundException("Timeline not found.", e);
        }

        try
        {
            validateTimeline?.Invoke(timelineLock.Timeline);

            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timelineLock.Timeline.EnvironmentId, CancellationToken.None);
            await _timelineServiceHelper.AssertAccessToTimelineAsync(timelineLock.Timeline, timelineEnvironment, TimelineAccessType.EditContent, CancellationToken.None);

            // Optimistic concurrency check on the formatted change id. A null expected id skips
            // the check. A timeline with no last change id formats to null, so it fails any
            // non-null expected id.
            if (expectedLastChangeId != null && expectedLastChangeId != timelineLock.Timeline.GetLastChangeId()?.Format())
            {
                throw new ConcurrencyException("Expected changeId different than timeline last changeId.");
            }

            var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);

            // Comparing the owner id with the caller's id decides whether changes are credited to
            // the caller's username.
            var createdBy = timelineLock.Timeline.OwnerId == _userAccessor.User.UserId ? null : _userAccessor.User.Username;

            return new EditTimelineContentLock(timelineLock, timelineEnvironment, report, createdBy);
        }
        catch
        {
            timelineLock.Dispose();
            throw;
        }
    }

    [HttpPost, ApiVersion(3)]
    public Task<V3TimelineResource> CreateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, CancellationToken cancellationToken)
    {
        // A null activity id makes the shared save path create a new tag activity.
        return SaveTagActivityAsync(timelineKey, null, save, cancellationToken);
    }
    
    [HttpPut, ApiVersion(3), Route("{activityId}")]
    public Task<V3TimelineResource> UpdateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        // The route's activity id makes the shared save path update that existing activity.
        return SaveTagActivityAsync(timelineKey, activityId, save, cancellationToken);
    }

    /// <summary>
    /// All input checks run before the lock is taken, so invalid input never holds the timeline
    /// lock.
    /// </summary>
    private async Task<V3TimelineResource> SaveTagActivityAsync(string timelineKey, int? activityId, V3TagActivitySaveResource save, CancellationToken cancellationToken)
    {
        // A property pattern: null passes (create), while 0 and negative ids are rejected.
        if (activityId is <= 0)
        {
            throw new ValidationException("Invalid activity ID.");
        }

        if (save?.Values == null)
        {
            throw new ValidationException("Missing values.");
        }

        // The tag name must pass the strict tag-combination check.
        if (!TagUtil.IsValidTagCombinationStrict(save.Values.Name))
        {
            throw new ValidationException("Invalid tag.");
        }

        if (save.Values.Notes?.Length > 4000)
        {
            throw new ValidationException("Maximum notes length is 4000 characters.");
        }

        // Start is required and Duration must be positive. A missing TimeInterval makes Start
        // null, so it is rejected too.
        if (save.Values.TimeInterval?.Start == null || (save.Values.TimeInterval?.Duration ?? 0) <= 0)
        {
            throw new ValidationException("Invalid time interval.");
        }

        // Passes ThrowIfNotServerTagTimeline so that only server tag timelines can be edited here.
        // The using keeps the lock until the response has been built.
        using var timelineLock = await LockTimelineForEditContentAsync(timelineKey, save.ExpectedLastChangeId, ThrowIfNotServerTagTimeline);

        var activitiesAfterUpdate = new ActivityReaderResult();

        if (activityId != null)
        {
            // When updating, the existing activity is read while the lock is held, and that read
            // result is passed to the tag service.
            var query = new GetActivitiesQuery.ByActivityId(timelineLock.Timeline.TimelineKey, new[] { activityId.Value });
            activitiesAfterUpdate = await _activityReader
                .GetBatchAsync(query, CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);

            // No activity with that id in this timeline gives 404.
            if (activityId != null && !activitiesAfterUpdate.Activities.Any())
            {
                throw new NotFoundException("Activity not found.");
            }
        }

        // The end time is the start plus Duration seconds. Example: a start of 10:00:00 with
        // Duration 90 gives 10:01:30. The save runs with CancellationToken.None, so request
        // cancellation does not reach it.
        var saveResult = await _tagService.SaveTagActivityAsync(timelineLock.Timeline, timelineLock.Report, activitiesAfterUpdate, activityId,
            save.Values.Name, save.Values.Notes, new[] { ActivityTimeInterval.CreateValidOrNull(save.Values.TimeInterval.Start.Value, save.Values.TimeInterval.Start.Value.AddSeconds(save.Values.TimeInterval.Duration)) }, timelineLock.CreatedBy, CancellationToken.None);

        return await CreateEditTagResult(saveResult.UpdatedTimeline, timelineLock.TimelineEnvironment, saveResult.ActivitiesAfterUpdate, cancellationToken);
    }

    [HttpDelete, ApiVersion(3), Route("{activityId}")]
    public async Task<object> DeleteActivity(string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        // Only positive ids are accepted.
        if (activityId <= 0)
        {
            throw new ValidationException("Invalid activity id.");
        }

        V3DeleteActivityResource? saveResource = null;

        // The body is read by hand because it is optional. An empty body leaves saveResource null
        // and skips the change-id check.
        using (var reader = new StreamReader(this.Request.Body))
        {
            var content = await reader.ReadToEndAsync(CancellationToken.None);
            if (content.Length != 0)
            {
                // Only the media type before any ';' is compared, ignoring case. Example:
                // "Application/JSON; charset=utf-8" matches "application/json". Any other content
                // type with a non-empty body gets 415.
                if ((this.Request.ContentType?.Split(';')[0].Trim()).IsAnyOf(StringComparer.OrdinalIgnoreCase, "application/json", "application/vnd.cyvetor.v3+json"))
                {
                    // JSON content of "null" deserializes to null, which also skips the change-id
                    // check.
                    saveResource = JsonConvert.DeserializeObject<V3DeleteActivityResource>(content);
                }
                else
                {
                    return StatusCode(415, "Unsupported media type.");
                }
            }
        }

        // No validator is passed, so this delete does not require a server tag timeline.
        using var timelineLock = await LockTimelineForEditContentAsync(timelineKey, saveResource?.ExpectedLastChangeId);
        
        var (timeline, activityChanges) = await _activityService.DeleteActivitiesAsync( timelineLock.Timeline, new[] { activityId }, timelineLock.CreatedBy, CancellationToken.None);
        // If no activity changes come back, the id did not match an activity, and the request gets
        // 404.
        if (!activityChanges.Any())
        {
            throw new NotFoundException("Activity not found");
        }

        // Passes no activities, so the response lists no entities.
        return await CreateEditTagResult(timeline, timelineLock.TimelineEnvironment, null, cancellationToken);
    }
    
    /// <summary>
    /// Used as the validator that runs under the lock, so the check sees the locked timeline.
    /// </summary>
    private void ThrowIfNotServerTagTimeline(Timeline timeline)
    {
        if (!_serverTagTimelineService.IsServerTagTimeline(timeline))
        {
            throw new OperationValidationException("Timeline is not server tag timeline.");
        }
    }

    /// <summary>
    /// Builds every write response. The update state is always not updating, the position slot
    /// holds the updated timeline's Timestamp, and edit access is always true. It runs only after
    /// LockTimelineForEditContentAsync has asserted edit access. Null activities become an empty
    /// result.
    /// </summary>
    private async Task<V3TimelineResource> CreateEditTagResult(
        Timeline timelineAfterUpdate,
        TimelineEnvironment timelineEnvironment,
        ActivityReaderResult? activitiesAfterUpdate,
        CancellationToken cancellationToken)
    {
        var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timelineAfterUpdate.OwnerId)).Single();

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timelineAfterUpdate);

        return V3TimelineResource.Create(_uris, _userAccessor, owner, timelineAfterUpdate, timelineEnvironment,
            TimelineUpdateState.Get(false), V3TimelinePropertyResource.CreateDefault, GetResources(activitiesAfterUpdate ?? new ActivityReaderResult()), null, null, timelineAfterUpdate.Timestamp, isServerTagTimeline, true);
    }
}
