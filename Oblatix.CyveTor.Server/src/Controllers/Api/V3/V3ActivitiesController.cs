/*
 * Serves the activities of one timeline over HTTP: reading them, and creating, updating or
 * deleting tag activities. Get sends a read down one of three paths: the newest activities by
 * count, every activity in a time window, or only the changes since a position the client already
 * holds. Each read path ends in V3TimelineResource.Create, with entity resources built by one of
 * the GetResources overloads. Writes go through LockTimelineForEditContentAsync, which takes the
 * timeline lock, checks edit access and an optional expected last change id, and returns an
 * EditTimelineContentLock. The caller keeps that lock open with a using declaration until
 * CreateEditTagResult has built its response.
 */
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
using ActivityReader = Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Every action needs an authenticated caller and is addressed by the timeline key in the route;
/// the services arrive through the primary constructor and are shared by all actions.
/// </summary>
[Route("api/timelines/{timelineKey}/activities")]
[Authorize]
public class V3ActivitiesController(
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
    Oblatix.CyveTor.Server.Reporting.Activities.AutoTagActivityReader autoTagActivityReader,
    ActivityService activityService)
    : Controller
{
    /// <summary>
    /// Sets two limits: the widest change-sequence gap an incremental read may span before Get
    /// answers 403, and the upper clamp on how many last-created activities are returned.
    /// </summary>
    private const int MaxChanges = 1000;

    /// <summary>
    /// Returns 400 when lastCreated is absent and fromTime or toTime is missing; when lastCreated
    /// is set, the time window and the sync position are not used.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<object> Get(
        string timelineKey,
        DateTimeOffset? fromTime,
        DateTimeOffset? toTime,
        string? updatedAfterTimestamp,
        int? lastCreated,
        CancellationToken cancellationToken)
    {
        // Errors are logged with timeline context and rethrown unchanged, except those caused by
        // this request's own cancellation, which pass through unlogged; the status-code results
        // returned below never reach this handler.
        try
        {
            // Loads the timeline and its environment with read access before any parameter check,
            // so a timeline that cannot be read fails here even when the query string is also
            // invalid.
            var (timeline, timelineEnvironment) =
                ( await timelineHandlerHelper.GetTimelineAsync(
                    timelineKey,
                    TimelineAccessType.Read,
                    IncludeTimelineSourceType.All,
                    cancellationToken) );

            if (IncludeTimelineSourceType.All.Includes(timeline) == false)
            {
                throw new OperationValidationException("Cannot get activities for timeline " + timelineKey);
            }

            // A timeline can be readable and still not expose its activities to this user; both
            // rejections share one message, so the response does not reveal which check failed.
            if (timeline.CanGetActivitiesFromTimelineWithViewAccess(userAccessor) == false)
            {
                throw new OperationValidationException("Cannot get activities for timeline " + timelineKey);
            }

            // Parsed before the time checks; when Parse yields null, the full read is chosen
            // below.
            RandomSequence? syncSequence = RandomSequence.Parse(updatedAfterTimestamp);

            if (lastCreated.HasValue == false && fromTime.HasValue == false)
            {
                return StatusCode(400, "Missing fromTime.");
            }

            if (lastCreated.HasValue == false && toTime.HasValue == false)
            {
                return StatusCode(400, "Missing toTime.");
            }

            if (lastCreated.HasValue == false)
            {
                // Without lastCreated, private timelines and the auto-tag schema take the full
                // window even when a sync position is given, so updatedAfterTimestamp has no
                // effect for them. DateTimeOffset.DateTime keeps the clock time and drops the
                // offset, so 10:00 at +02:00 is passed on as 10:00 and not converted to 08:00 UTC.
                if (syncSequence == null || timeline.IsTimelinePrivate() || timeline.Schema.Type.Name == "CyveTor/AutoTags")
                {
                    return await GetAllActivitiesAsync(
                        timeline,
                        timelineEnvironment,
                        fromTime!.Value.DateTime,
                        toTime!.Value.DateTime,
                        cancellationToken);
                }

                // Refuses an incremental read when the client lags too far behind the timeline's
                // last change. With a last change of 5200 and a sync position of 4100 the gap is
                // 1100, above 1000, so 403; a sync position of 4200 gives exactly 1000 and
                // proceeds. A request without updatedAfterTimestamp takes the full-read path
                // instead.
                if (timeline.GetLastChangeId().Sequence - syncSequence.Sequence > MaxChanges)
                {
                    return StatusCode(403, "Too many changes on server.");
                }

                return await GetUpdatedActivitiesAsync(
                    timeline,
                    timelineEnvironment,
                    fromTime!.Value.DateTime,
                    toTime!.Value.DateTime,
                    syncSequence,
                    cancellationToken);
            }

            return await GetLastCreatedActivitiesAsync(
                timeline,
                timelineEnvironment,
                lastCreated.Value,
                cancellationToken);
        }
        catch (Exception exception) when (exception.IsCancelledBy(cancellationToken) == false)
        {
            ApplicationLog.WriteError(
                await errorHelper.CreateTimelineErrorMessageAsync(exception, timelineKey, cancellationToken));

            throw;
        }
    }

    /// <summary>
    /// A null activity id makes SaveTagActivityAsync create a new tag activity instead of updating
    /// one.
    /// </summary>
    [HttpPost]
    [ApiVersion(3)]
    public Task<V3TimelineResource> CreateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, CancellationToken cancellationToken)
    {
        return SaveTagActivityAsync(timelineKey, activityId: null, save, cancellationToken);
    }

    /// <summary>
    /// Uses the same save path as CreateTag, with the route's activity id, which must be positive
    /// and must already exist on the timeline or NotFoundException is thrown.
    /// </summary>
    [HttpPut]
    [Route("{activityId}")]
    [ApiVersion(3)]
    public Task<V3TimelineResource> UpdateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        return SaveTagActivityAsync(timelineKey, activityId, save, cancellationToken);
    }

    /// <summary>
    /// The body is optional and read by hand instead of being model-bound. An empty body means no
    /// concurrency check, a JSON body can carry ExpectedLastChangeId, and any other media type gets
    /// 415 before the timeline is locked.
    /// </summary>
    [HttpDelete]
    [Route("{activityId}")]
    [ApiVersion(3)]
    public async Task<object> DeleteActivity(string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        // Rejected before the body is read or the lock is taken.
        if (activityId <= 0)
        {
            throw new ValidationException("Invalid activity id.");
        }

        V3DeleteActivityResource? deleteActivityResource;

        using (StreamReader reader = new StreamReader(Request.Body))
        {
            // CancellationToken.None, here and in the delete below, means a client abort does not
            // stop the read or the delete once it has started.
            string content = await reader.ReadToEndAsync(CancellationToken.None);

            if (content.Length == 0)
            {
                deleteActivityResource = null;
            }
            else if ((Request.ContentType?.Split(';')[0].Trim()).IsAnyOf(StringComparer.OrdinalIgnoreCase, "application/json", "application/vnd.cyvetor.v3+json"))
            {
                // Only the part before any ';' is compared, trimmed and case-insensitively, so
                // "application/json; charset=utf-8" is accepted.
                deleteActivityResource = JsonConvert.DeserializeObject<V3DeleteActivityResource>(content);
            }
            else
            {
                return StatusCode(415, "Unsupported media type.");
            }
        }

        // The using declaration holds the lock until the method returns, so both the delete and
        // the response are built while it is held.
        using var timelineLock = await LockTimelineForEditContentAsync(
            timelineKey,
            expectedLastChangeId: deleteActivityResource?.ExpectedLastChangeId);

        // The id is wrapped in a one-element collection, and the deletion is recorded with
        // CreatedBy, which is null when the caller owns the timeline.
        var (timelineAfterUpdate, changes) = await activityService.DeleteActivitiesAsync(
                timelineLock.Timeline, [activityId], timelineLock.CreatedBy, CancellationToken.None);

        // No change records means nothing on this timeline matched the id; this is reported as not
        // found only after the lock and access checks have passed.
        if (changes.Any() == false)
        {
            throw new NotFoundException("Activity not found");
        }

        // No activities are passed, so the response carries the updated timeline and no entity
        // resources.
        V3TimelineResource timelineResource = await CreateEditTagResult(
            timelineAfterUpdate,
            timelineLock.TimelineEnvironment,
            activitiesAfterUpdate: null,
            cancellationToken);

        return timelineResource;
    }

    /// <summary>
    /// Returns the newest activities, up to the clamped count and without a time window, together
    /// with their groups, group lists and folders through the reader-result GetResources.
    /// </summary>
    private async Task<V3TimelineResource> GetLastCreatedActivitiesAsync(
        Timeline timeline,
        TimelineEnvironment timelineEnvironment,
        int lastCreated,
        CancellationToken cancellationToken)
    {
        // Clamps the requested count into 1..1000: 0 or -3 become 1, 250 stays 250, and 5000
        // becomes 1000.
        int count = Math.Max(1, Math.Min(lastCreated, MaxChanges));

        // When no report exists for the publish key, the empty result below stands and the
        // response has no entities.
        var report = await activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        // Single throws unless the owner id resolves to exactly one user.
        var owner = ( await userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId) ).Single();

        var activityReaderResult = new ActivityReader.ActivityReaderResult();

        if (report != null)
        {
            activityReaderResult = await activityReader.GetBatchAsync(
                new ActivityReader.GetActivitiesQuery.LastCreated(timeline.TimelineKey, count),
                ActivityReader.CreateActivityBatchOptions.Default with { Translate = false },
                cancellationToken).ConfigureAwait(false);
        }

        var entityResources = GetResources(activityReaderResult);

        // This second timeline load, which includes the public change log, is used here only to
        // tell whether the timeline is currently updating.
        var result = await timelineHandlerHelper.GetTimelineAsync(
            timeline,
            TimelineAccessType.Read,
            IncludeTimelineSourceType.WithPublicChangeLog,
            CancellationToken.None);

        bool isServerTagTimeline = serverTagTimelineService.IsServerTagTimeline(timeline);

        // Edit-content access is tested, not asserted, so a read-only user still gets the data
        // with the flag set to false.
        bool canEditContent = await timelineServiceHelper.HasAccessToTimelineAsync(
            timeline,
            timelineEnvironment,
            TimelineAccessType.EditContent,
            cancellationToken);

        return V3TimelineResource.Create(
            uris, 
            userAccessor,
            owner,
            timeline,
            timelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            V3TimelinePropertyResource.CreateDefault,
            entityResources: entityResources,
            fromTime: null,
            toTime: null,
            reportSubscriptionPosition: null,
            isServerTagTimeline: isServerTagTimeline,
            hasEditContentAccess: canEditContent);
    }

    /// <summary>
    /// Picks the reader by timeline kind. The auto-tag schema name is checked first, then local
    /// timelines that have no external Source, and otherwise the registered external source.
    /// Whichever path runs fills one result that feeds a single resource.
    /// </summary>
    private async Task<V3TimelineResource> GetAllActivitiesAsync(
        Timeline timeline,
        TimelineEnvironment timelineEnvironment,
        DateTime fromTime,
        DateTime toTime,
        CancellationToken cancellationToken)
    {
        var owner = ( await userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId) ).Single();

        GetAllActivitiesResult getAllActivitiesResult;

        // Because the name check comes before the Source check, an auto-tag timeline is read by
        // the auto-tag reader whatever its Source.
        if (timeline.Schema.Type.Name == "CyveTor/AutoTags")
        {
            getAllActivitiesResult = await GetAllActivitiesForAutoTagTimelineAsync(
                timeline,
                fromTime,
                toTime,
                cancellationToken);
        }
        else if (timeline.Source == null)
        {
            getAllActivitiesResult = await GetAllActivitiesForLocalSourceTimelineAsync(
                timeline,
                timelineEnvironment,
                fromTime,
                toTime,
                cancellationToken);
        }
        else
        {
            getAllActivitiesResult = await GetAllActivitiesForExternalSourceTimelineAsync(
                timeline,
                fromTime,
                toTime,
                cancellationToken);
        }

        bool isServerTagTimeline = serverTagTimelineService.IsServerTagTimeline(timeline);

        return V3TimelineResource.Create(
            uris, 
            userAccessor,
            owner,
            timeline,
            timelineEnvironment,
            getAllActivitiesResult.UpdateState,
            V3TimelinePropertyResource.CreateDefault,
            entityResources: getAllActivitiesResult.Entities,
            fromTime: fromTime,
            toTime: toTime,
            reportSubscriptionPosition: getAllActivitiesResult.ReportSubscriptionPosition,
            isServerTagTimeline: isServerTagTimeline,
            hasEditContentAccess: getAllActivitiesResult.HasEditContentAccess);
    }

    /// <summary>
    /// Carries what differs between the three full-read paths back into GetAllActivitiesAsync; a
    /// null update state, a null position and false edit access mark the paths that do not derive
    /// them.
    /// </summary>
    private record GetAllActivitiesResult(
        V3EntityResource[] Entities,
        string? UpdateState,
        RandomSequence? ReportSubscriptionPosition,
        bool HasEditContentAccess);

    /// <summary>
    /// Auto-tag activities are read with no cache id and are never reported as editable.
    /// </summary>
    private async Task<GetAllActivitiesResult> GetAllActivitiesForAutoTagTimelineAsync(
        Timeline timeline,
        DateTime fromTime,
        DateTime toTime,
        CancellationToken cancellationToken)
    {
        var activities = await autoTagActivityReader.GetActivitiesAsync(
            timeline,
            fromTime,
            toTime,
            cacheId: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var entityResources = GetResources(activities).ToArray();

        return new GetAllActivitiesResult(entityResources, UpdateState: null, ReportSubscriptionPosition: null, HasEditContentAccess: false);
    }

     /// <summary>
     /// A local timeline must have a public change log. Its report supplies the activities in the
     /// window and a subscription position, which GetUpdatedActivitiesAsync compares against the
     /// sequence parsed from updatedAfterTimestamp.
     /// </summary>
     private async Task<GetAllActivitiesResult> GetAllActivitiesForLocalSourceTimelineAsync(
        Timeline timeline,
        TimelineEnvironment timelineEnvironment,
        DateTime fromTime,
        DateTime toTime,
        CancellationToken cancellationToken)
    {
        if (timeline.PublicChangeLog == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not local source timeline.");
        }

        var report = await activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        var activityReaderResult = new ActivityReader.ActivityReaderResult();

        // When there is no report, the empty reader result stands and the returned subscription
        // position is null.
        if (report != null)
        {
            // OrderBy null leaves the ordering to the reader; translation is turned off, as in
            // every reader call here.
            activityReaderResult = await activityReader.GetBatchAsync(
                new ActivityReader.GetActivitiesQuery.General(
                    [timeline.TimelineKey],
                    fromTime,
                    toTime,
                    OrderBy: null),
                ActivityReader.CreateActivityBatchOptions.Default with { Translate = false },
                cancellationToken).ConfigureAwait(false);
        }

        var entityResources = GetResources(activityReaderResult);

        var result = await timelineHandlerHelper.GetTimelineAsync(
            timeline,
            TimelineAccessType.Read,
            IncludeTimelineSourceType.WithPublicChangeLogAndExternal,
            CancellationToken.None);

        bool canEditContent = await timelineServiceHelper.HasAccessToTimelineAsync(
            timeline,
            timelineEnvironment,
            TimelineAccessType.EditContent,
            cancellationToken);
        
        return new GetAllActivitiesResult(entityResources, UpdateState: TimelineUpdateState.Get(result.IsUpdating),
            ReportSubscriptionPosition: report?.SubscriptionPosition, HasEditContentAccess: canEditContent);
    }

    /// <summary>
    /// Looks up the activity reader registered under the source name; an unknown name is a
    /// validation error rather than an empty list.
    /// </summary>
    private async Task<GetAllActivitiesResult> GetAllActivitiesForExternalSourceTimelineAsync(
        Timeline timeline,
        DateTime fromTime,
        DateTime toTime,
        CancellationToken cancellationToken)
    {
        if (timeline.Source == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not external source timeline.");
        }

        var externalSourceActivityReader = timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);

        if (externalSourceActivityReader == null)
        {
            throw new OperationValidationException(
                "ExternalActivitySource does not exists for timeline source " + timeline.Source.Name);
        }

        var activities = await externalSourceActivityReader.GetActivitiesAsync(
            timeline,
            fromTime,
            toTime,
            cancellationToken).ConfigureAwait(false);

        // External activities are converted by the ExternalSourceActivity overload, which numbers
        // them within this response.
        var entityResources = GetResources(activities).ToArray();

        return new GetAllActivitiesResult(entityResources, UpdateState: null, ReportSubscriptionPosition: null, HasEditContentAccess: false);
    }

    /// <summary>
    /// Returns only what changed between the client's position and the report's current
    /// subscription position, limited to the time window, plus the ids of deleted entities.
    /// </summary>
    private async Task<V3TimelineResource> GetUpdatedActivitiesAsync(
        Timeline timeline,
        TimelineEnvironment timelineEnvironment,
        DateTime fromTime,
        DateTime toTime,
        RandomSequence updatedAfterChangeId,
        CancellationToken cancellationToken)
    {
        var report = await activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        var owner = (await userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

        var result = await timelineHandlerHelper.GetTimelineAsync(
            timeline,
            TimelineAccessType.Read,
            IncludeTimelineSourceType.WithPublicChangeLog,
            CancellationToken.None);

        bool isServerTagTimeline = serverTagTimelineService.IsServerTagTimeline(timeline);

        bool canEditContent = await timelineServiceHelper.HasAccessToTimelineAsync(
            timeline,
            timelineEnvironment,
            TimelineAccessType.EditContent,
            cancellationToken);

        // With no report, or a report that has not moved past the client's position, nothing is
        // new. The response then has no entities and echoes the client's own position, so the next
        // request asks from the same point. A report at 900 and a client at 900 take this branch;
        // a report at 950 goes on to the update query.
        if (report == null || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
        {
            return V3TimelineResource.Create(
                uris,
                userAccessor,
                owner,
                timeline,
                timelineEnvironment,
                TimelineUpdateState.Get(result.IsUpdating),
                V3TimelinePropertyResource.CreateDefault,
                entityResources: null,
                fromTime: fromTime,
                toTime: toTime,
                reportSubscriptionPosition: updatedAfterChangeId,
                isServerTagTimeline: isServerTagTimeline,
                hasEditContentAccess: canEditContent);
        }

        // The query spans from updatedAfterChangeId to the report's position, within
        // fromTime..toTime.
        var updateResult = await activityReader.GetUpdatesAsync(
            new ActivityReader.GetUpdatesQuery(
                timeline.TimelineKey,
                updatedAfterChangeId,
                report.SubscriptionPosition,
                fromTime,
                toTime,
                includeUpdatesIfNoActivities: false),
            ActivityReader.GetUpdatesOptions.Default with { Translate = false },
            cancellationToken).ConfigureAwait(false);

        // Created or updated entities come first, in the order activities, groups, group lists and
        // folders. Deletion markers follow for activities, folders, group lists and groups. Each
        // created or updated collection contributes its values, and each deleted one its ids.
        var entityResources = new List<V3EntityResource>();

        updateResult.CreatedOrUpdatedActivities
            .Each(kv => entityResources.Add(V3EntityResource.CreateReportActivityEntityResource(kv.Value)));
        updateResult.CreatedOrUpdatedGroups
            .Each(kv => entityResources.Add(V3EntityResource.CreateReportGroupEntityResource(kv.Value)));
        updateResult.CreatedOrUpdatedGroupLists
            .Each(kv => entityResources.Add(V3EntityResource.CreateReportGroupListEntityResource(kv.Value)));
        updateResult.CreatedOrUpdatedFolders
            .Each(kv => entityResources.Add(V3EntityResource.CreateReportFolderEntityResource(kv.Value)));
        updateResult.DeletedActivityIds
            .Each(id => entityResources.Add(V3EntityResource.CreateDeletedReportActivityEntityResource(id)));
        updateResult.DeletedFolderIds
            .Each(id => entityResources.Add(V3EntityResource.CreateDeletedFolderEntityResource(id)));
        updateResult.DeletedGroupListIds
            .Each(id => entityResources.Add(V3EntityResource.CreateDeletedReportGroupListEntityResource(id)));
        updateResult.DeletedGroupIds
            .Each(id => entityResources.Add(V3EntityResource.CreateDeletedReportGroupEntityResource(id)));

        // Returns the report's position, so an incremental request that passes it back starts
        // where this one ended.
        return V3TimelineResource.Create(
            uris,
            userAccessor,
            owner,
            timeline,
            timelineEnvironment,
            TimelineUpdateState.Get(result.IsUpdating),
            V3TimelinePropertyResource.CreateDefault,
            entityResources.ToArray(),
            fromTime: fromTime,
            toTime: toTime,
            reportSubscriptionPosition: report.SubscriptionPosition,
            isServerTagTimeline: isServerTagTimeline,
            hasEditContentAccess: canEditContent);
    }

    /// <summary>
    /// Lazily yields each activity, then each group list once by GroupListId, then each group once
    /// by GroupId across those lists. Three activities spread over two group lists, holding one and
    /// two distinct groups, give 3 + 2 + 3 resources. Callers materialize the result with ToArray.
    /// </summary>
    private static IEnumerable<V3EntityResource> GetResources(ActivityReportActivity[] activities)
    {
        foreach (ActivityReportActivity activity in activities)
        {
            yield return V3EntityResource.CreateReportActivityEntityResource(activity);
        }

        // Reads a GroupList from every activity; DistinctBy keeps the first one seen for each id.
        foreach (var groupList in activities.Select(a => a.GroupList).DistinctBy(gl => gl.GroupListId))
        {
            yield return V3EntityResource.CreateReportGroupListEntityResource(groupList);
        }

        foreach (var group in activities.SelectMany(a => a.GroupList.Groups).DistinctBy(g => g.GroupId))
        {
            yield return V3EntityResource.CreateReportGroupEntityResource(group);
        }
    }

    /// <summary>
    /// The reader result already holds separate keyed collections, so each entry's value is
    /// converted without deduplication; unlike the array overload, folders are included.
    /// </summary>
    private static V3EntityResource[] GetResources(ActivityReader.ActivityReaderResult activityReaderResult)
    {
        var entityResources = new List<V3EntityResource>();

        entityResources.AddRange(activityReaderResult.Activities.Select(activity =>
            V3EntityResource.CreateReportActivityEntityResource(activity.Value)));

        entityResources.AddRange(activityReaderResult.GroupLists.Select(groupList =>
            V3EntityResource.CreateReportGroupListEntityResource(groupList.Value)));

        entityResources.AddRange(activityReaderResult.Groups.Select(group =>
            V3EntityResource.CreateReportGroupEntityResource(group.Value)));

        entityResources.AddRange(activityReaderResult.Folders.Select(folder =>
            V3EntityResource.CreateReportFolderEntityResource(folder.Value)));

        return entityResources.ToArray();
    }

    /// <summary>
    /// Assigns ids from one counter shared by groups and activities, starting at 1 on each call, so
    /// ids are unique only within one response. Each group is emitted just before the first
    /// activity that uses it: activities A and B in group g1 and C in group g2 give g1=1, A=2, B=3,
    /// g2=4, C=5.
    /// </summary>
    private static IEnumerable<V3EntityResource> GetResources(ExternalSourceActivity[] externalSourceActivities)
    {
        int entityId = 0;

        var groupIds = new Dictionary<string, int>();

        foreach (ExternalSourceActivity activity in externalSourceActivities)
        {
            // Groups are keyed by their string GroupId, so later activities of an already-seen
            // group reuse its number.
            if (groupIds.TryGetValue(activity.Group.GroupId, out int groupId) == false)
            {
                groupId = ++entityId;
                groupIds.Add(activity.Group.GroupId, groupId);
                yield return V3EntityResource.CreateReportGroupEntityResource(activity.Group, groupId);
            }

            yield return V3EntityResource.CreateReportActivityEntityResource(activity, ++entityId, groupId);
        }
    }

    /// <summary>
    /// Validates the input before locking, so a malformed request never waits for or holds the
    /// timeline lock. Under the lock it checks that the timeline is a server tag timeline, loads
    /// the existing activity when updating, and saves through TagService.
    /// </summary>
    private async Task<V3TimelineResource> SaveTagActivityAsync(
        string timelineKey,
        int? activityId,
        V3TagActivitySaveResource save,
        CancellationToken cancellationToken)
    {
        // The pattern matches only a non-null value of zero or less; null means create.
        if (activityId is <= 0)
        {
            throw new ValidationException("Invalid activity ID.");
        }

        // Also covers a null body, because save?.Values is then null.
        if (save?.Values == null)
        {
            throw new ValidationException("Missing values.");
        }

        if (TagUtil.IsValidTagCombinationStrict(save.Values.Name) == false)
        {
            throw new ValidationException("Invalid tag.");
        }

        // Null notes pass; 4000 characters are accepted and 4001 are rejected.
        if (save.Values.Notes?.Length > 4000)
        {
            throw new ValidationException("Maximum notes length is 4000 characters.");
        }

        // Fails on a missing interval, a missing start, or a duration of zero or less. Duration is
        // read as seconds below, so a start of 10:00 with a duration of 900 gives 10:00 to 10:15.
        if (save.Values.TimeInterval?.Start == null || ( save.Values.TimeInterval?.Duration ?? 0 ) <= 0)
        {
            throw new ValidationException("Invalid time interval.");
        }

        // HandleValidateTimeline runs on the locked timeline before the access check.
        using var timelineLock = await LockTimelineForEditContentAsync(
            timelineKey,
            expectedLastChangeId: save.ExpectedLastChangeId,
            validateTimeline: HandleValidateTimeline);

        ActivityReader.ActivityReaderResult activitiesBeforeUpdate = new ActivityReader.ActivityReaderResult();

        // Only an update reads the current state; a create passes the empty result on.
        if (activityId != null)
        {
            activitiesBeforeUpdate = await activityReader.GetBatchAsync(
                new ActivityReader.GetActivitiesQuery.ByActivityId(timelineLock.Timeline.TimelineKey, [activityId.Value]),
                ActivityReader.CreateActivityBatchOptions.Default with { Translate = false },
                cancellationToken).ConfigureAwait(false);
        }

        // The target of an update must exist on this timeline, and this is checked while the lock
        // is held.
        if (activityId != null && activitiesBeforeUpdate.Activities.Any() == false)
        {
            throw new NotFoundException("Activity not found.");
        }

        // The interval array has one element; CancellationToken.None keeps a client abort from
        // stopping the save once it has started.
        SaveTagActivityResult saveTagActivityResult = await tagService.SaveTagActivityAsync(
            timelineLock.Timeline,
            timelineLock.Report,
            activitiesBeforeUpdate,
            activityId,
            save.Values.Name,
            save.Values.Notes,
            new[]
            {
                ActivityTimeInterval.CreateValidOrNull(
                    save.Values.TimeInterval.Start.Value,
                    save.Values.TimeInterval.Start.Value.AddSeconds(save.Values.TimeInterval.Duration))
            },
            timelineLock.CreatedBy,
            CancellationToken.None);

        // Built before the lock is released at method exit, so the response reflects the saved
        // state.
        return await CreateEditTagResult(
            saveTagActivityResult.UpdatedTimeline,
            timelineLock.TimelineEnvironment,
            saveTagActivityResult.ActivitiesAfterUpdate,
            cancellationToken);
    }

    /// <summary>
    /// Passed into LockTimelineForEditContentAsync so that the check runs on the locked timeline; a
    /// throw there releases the lock.
    /// </summary>
    private void HandleValidateTimeline(Timeline timeline)
    {
        if (serverTagTimelineService.IsServerTagTimeline(timeline) == false)
        {
            throw new OperationValidationException("Timeline is not server tag timeline.");
        }
    }

    /// <summary>
    /// Acquires the timeline lock, then in order runs the optional validation, loads the
    /// environment, asserts edit-content access and checks the expected change id. On success,
    /// ownership of the lock passes to the returned EditTimelineContentLock, which the caller must
    /// dispose.
    /// </summary>
    private async Task<EditTimelineContentLock> LockTimelineForEditContentAsync(
        string timelineKey,
        string? expectedLastChangeId,
        Action<Timeline>? validateTimeline = null)
    {
        SingleTimelineLock? timelineLock;

        try
        {
            // Passes a ten-second time span to the lock service; a missing timeline is turned into
            // NotFoundException.
            timelineLock = await timelineLockService.LockAndGetTimelineForUpdateAsync(
                    timelineKey,
                    TimeSpan.FromSeconds(10),
                    CancellationToken.None);
        }
        catch (TimelineNotFoundException exception)
        {
            throw new NotFoundException("Timeline not found.", exception);
        }

        try
        {
            validateTimeline?.Invoke(timelineLock.Timeline);

            var timelineEnvironment = await timelineEnvironmentDatabase.GetAsync(timelineLock.Timeline.EnvironmentId, CancellationToken.None);

            await timelineServiceHelper.AssertAccessToTimelineAsync(
                   timelineLock.Timeline,
                   timelineEnvironment,
                   TimelineAccessType.EditContent,
                   CancellationToken.None);

            // A null expected id skips this check. Otherwise it must equal the formatted last
            // change id, and a timeline with no last change never matches a non-null expectation.
            if (expectedLastChangeId != null && expectedLastChangeId != timelineLock.Timeline.GetLastChangeId()?.Format())
            {
                throw new ConcurrencyException("Expected changeId different than timeline last changeId.");
            }

            var report = await activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);
            // Null when the caller owns the timeline and the caller's username otherwise; it is
            // passed to the save and delete calls as the created-by value.
            string? createdBy = timelineLock.Timeline.OwnerId == userAccessor.User.UserId ? null : userAccessor.User.Username;

            return new EditTimelineContentLock(timelineLock, timelineEnvironment, report, createdBy);
        }
        catch
        {
            // A failure after the lock is acquired releases it before rethrowing, because no
            // EditTimelineContentLock exists yet to own it.
            timelineLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Bundles the held lock with what the edit paths need; Timeline is the instance read under the
    /// lock, and Dispose only releases the lock.
    /// </summary>
    private class EditTimelineContentLock : IDisposable
    {
        private readonly SingleTimelineLock _lock;
        public Timeline Timeline { get; }
        public TimelineEnvironment TimelineEnvironment { get; }
        public Report? Report { get; }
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
    /// Builds the write response from the timeline after the change. The update state is "not
    /// updating", the subscription position is the timeline's Timestamp, and edit access is true
    /// because the lock's access assertion has already passed. A null activities argument, as from
    /// delete, gives no entity resources.
    /// </summary>
    private async Task<V3TimelineResource> CreateEditTagResult(
        Timeline timelineAfterUpdate,
        TimelineEnvironment timelineEnvironment,
        ActivityReader.ActivityReaderResult? activitiesAfterUpdate,
        CancellationToken cancellationToken)
    {
        var owner = ( await userDatabase.GetUsersAsync(cancellationToken, timelineAfterUpdate.OwnerId) ).Single();

        return V3TimelineResource.Create(
            uris,
            userAccessor,
            owner,
            timelineAfterUpdate,
            timelineEnvironment,
            TimelineUpdateState.Get(false),
            V3TimelinePropertyResource.CreateDefault,
            entityResources: GetResources(activitiesAfterUpdate ?? new ActivityReader.ActivityReaderResult()),
            fromTime: null,
            toTime: null,
            reportSubscriptionPosition: timelineAfterUpdate.Timestamp,
            isServerTagTimeline: serverTagTimelineService.IsServerTagTimeline(timelineAfterUpdate),
            hasEditContentAccess: true);
    }
}
