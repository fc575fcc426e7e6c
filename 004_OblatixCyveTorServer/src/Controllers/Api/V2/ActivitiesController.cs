/*
 * Serves a timeline's activities over HTTP, either as a full snapshot for a time window or as only
 * the changes since a position the client supplies. Get loads the timeline and its optional
 * environment, checks read access, and then picks one of two private builders depending on whether
 * updatedAfterTimestamp parses. Both builders read the activity report stored under the timeline's
 * publish key, whose subscription position marks how far activities have been processed. They wrap
 * their output in a TimelineResource together with the lock state and the legacy timeline id.
 * Failures other than cancellation are logged with timeline context and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api.V2
{
    /// <summary>
    /// The timelineId route value binds to the Get parameter, and [Authorize] requires an
    /// authenticated caller before the per-timeline access check below runs.
    /// </summary>
    [Route("api/timelines/{timelineId}/activities")]
    [Authorize]
    public class ActivitiesController : Controller
    {
        readonly ITimelineService _timelineService;
        readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        readonly IActivityReportDatabase _activityReportDatabase;
        readonly TimelineLockService _timelineLockService;
        readonly IUserDatabase _userDatabase;
        readonly IActivityReader _activityReader;
        readonly TimelineServiceHelper _timelineServiceHelper;
        readonly LegacyTimelineDatabase _legacyTimelineDatabase;
        readonly IUris _uris;
        readonly IUserAccessor _userAccessor;
        readonly ErrorHelper _errorHelper;

        public ActivitiesController(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, IActivityReportDatabase activityReportDatabase, TimelineLockService timelineLockService, IUserDatabase userDatabase, IActivityReader activityReader, TimelineServiceHelper timelineServiceHelper, LegacyTimelineDatabase legacyTimelineDatabase, IUris uris, IUserAccessor userAccessor, ErrorHelper errorHelper)
        {
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _activityReportDatabase = activityReportDatabase;
            _timelineLockService = timelineLockService;
            _userDatabase = userDatabase;
            _activityReader = activityReader;
            _timelineServiceHelper = timelineServiceHelper;
            _legacyTimelineDatabase = legacyTimelineDatabase;
            _uris = uris;
            _userAccessor = userAccessor;
            _errorHelper = errorHelper;
        }

        [HttpGet, ApiVersion(2)]
        public async Task<object> Get(string timelineId, DateTimeOffset fromTime, DateTimeOffset toTime, string updatedAfterTimestamp, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _legacyTimelineDatabase.GetTimelineAsync(timelineId, cancellationToken);

                // A timeline without a public change log gets the same not-found error as a
                // missing one.
                if (timeline == null || timeline.PublicChangeLog == null)
                    throw new NotFoundException("Timeline does not exist: " + timelineId);

                // Timelines with no environment id skip this lookup, and the null environment is
                // passed on to the display name, the access check and the resource.
                var timelineEnvironment = timeline.EnvironmentId == null
                    ? null
                    : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

                {
                    // Access is decided from the owner, device display name and environment, and
                    // only read rights are requested.
                    var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken);

                    if (!hasAccess)
                        throw new SecurityException("Not allowed.");
                }

                // When Parse returns null the caller gets the full window; any other value
                // switches to an incremental response relative to that position.
                var updatedAfterChangeId = RandomSequence.Parse(updatedAfterTimestamp);

                if (updatedAfterChangeId == null)
                {
                    return await GetAllActivitiesAsync(timeline, timelineEnvironment, fromTime.DateTime, toTime.DateTime, cancellationToken);
                }

                return await GetUpdatedActivitiesAsync(timeline, timelineEnvironment, fromTime.DateTime, toTime.DateTime, updatedAfterChangeId, cancellationToken);
            }
            catch (Exception exception) when (!exception.IsCancelledBy(cancellationToken))
            {
                ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(exception, timelineId, cancellationToken));

                throw;
            }
        }

        /// <summary>
        /// Builds a full snapshot of the window. The reader is queried only when a report exists;
        /// otherwise the result stays empty.
        /// </summary>
        private async Task<TimelineResource> GetAllActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
        {
            var report = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

            // Single throws unless exactly one user is returned for the owner id. The lookup uses
            // CancellationToken.None, so the request token does not cut it short.
            var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

            var activityReaderResult = new ActivityReaderResult();

            if (report != null)
            {
                // The general query covers just this one timeline key between fromTime and toTime.
                var query = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime);
                activityReaderResult = await _activityReader.GetBatchAsync(query, CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);
            }

            // The null argument, where the incremental path passes the client's sequence, marks
            // this response as a full snapshot.
            return TimelineResource.Create(
                _uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, fromTime, toTime, null, report?.SubscriptionPosition, _timelineLockService.IsTimelineLocked(timeline.TimelineKey),
                await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken), activityReaderResult);
        }

        /// <summary>
        /// Builds an incremental response covering the changes between the client's position and
        /// the report's current subscription position, restricted to the window.
        /// </summary>
        private async Task<TimelineResource> GetUpdatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterChangeId, CancellationToken cancellationToken)
        {
            var report = await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

            var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

            // Example: a client at sequence 120 and a report also at 120 means there is nothing
            // newer. The response echoes the report position with an empty result. With no report,
            // the position is null.
            if ((report == null) || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
            {
                return TimelineResource.Create(
                    _uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, fromTime, toTime,
                    null, report?.SubscriptionPosition,
                    _timelineLockService.IsTimelineLocked(timeline.TimelineKey), await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken),
                    new ActivityReaderResult());
            }

            // The update range runs from the client's change id up to the report position, so it
            // matches the position returned to the client.
            var activityUpdateResult = await _activityReader.GetUpdatesAsync(
                new GetUpdatesQuery(timeline.TimelineKey, updatedAfterChangeId, report.SubscriptionPosition, fromTime, toTime, false), GetUpdatesOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);

            // A set, so a deleted id is listed once even if it is resolved more than once.
            var deletedActivitiesToRemoveSourceIds = new HashSet<string>();

            // Under the V1 update protocol, activities are reported by source id. Internal ids are
            // therefore resolved through the timeline service.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1)
            {
                // One lookup covers both created or updated activities still missing a SourceId
                // and every deleted activity id.
                var activityIdsToGetSourceIdsFor = activityUpdateResult.CreatedOrUpdatedActivities.Values.Where(a => a.SourceId == null).Select(a => a.ActivityId).Concat(activityUpdateResult.DeletedActivityIds).ToArray();

                if (activityIdsToGetSourceIdsFor.Any())
                {
                    var sourceIdsForActivityIds = await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Activity, activityIdsToGetSourceIdsFor, cancellationToken);

                    foreach (var kv in sourceIdsForActivityIds)
                    {
                        // Resolved deletions go to the removal set. Other ids have their SourceId
                        // filled in on the activity object itself, which is copied into the result
                        // further down.
                        if (activityUpdateResult.DeletedActivityIds.Contains(kv.Key))
                            deletedActivitiesToRemoveSourceIds.Add(kv.Value);
                        else
                            activityUpdateResult.CreatedOrUpdatedActivities[kv.Key].SourceId = kv.Value;
                    }
                }
            }
            else
            {
                // Other protocols report deleted activities by the string form of their ids.
                deletedActivitiesToRemoveSourceIds.AddRange(activityUpdateResult.DeletedActivityIds.Select(a => a.ToString()));
            }

            var activityReaderResult = new ActivityReaderResult();

            // All four kinds of created or updated entities are copied by key into a fresh reader
            // result for the resource.
            EnumerableHelper.Each(activityUpdateResult.CreatedOrUpdatedActivities, a => activityReaderResult.Activities.Add(a.Key, a.Value));
            EnumerableHelper.Each(activityUpdateResult.CreatedOrUpdatedGroups, a => activityReaderResult.Groups.Add(a.Key, a.Value));
            EnumerableHelper.Each(activityUpdateResult.CreatedOrUpdatedGroupLists, a => activityReaderResult.GroupLists.Add(a.Key, a.Value));
            EnumerableHelper.Each(activityUpdateResult.CreatedOrUpdatedFolders, a => activityReaderResult.Folders.Add(a.Key, a.Value));

            // Unlike the full snapshot, this passes the client's sequence along with the report
            // position.
            var result = TimelineResource.Create(_uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, fromTime, toTime, updatedAfterChangeId.Sequence, report.SubscriptionPosition, _timelineLockService.IsTimelineLocked(timeline.TimelineKey), await _legacyTimelineDatabase.GetLegacyTimelineIdAsync(timeline.PublishKey, cancellationToken), activityReaderResult);

            // Deleted activity ids are attached after the resource is built.
            result.DeletedActivityIds = deletedActivitiesToRemoveSourceIds.ToArray();

            // Deleted folders follow the activity rule. Under V1, only ids for which the service
            // returns a source id appear in the list. When there are no deletions, the else branch
            // produces an empty array.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && activityUpdateResult.DeletedFolderIds.Any())
            {
                var sourceIdsForFolderIds = await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Folder, activityUpdateResult.DeletedFolderIds.ToArray(), cancellationToken);

                result.DeletedFolderIds = sourceIdsForFolderIds.Select(a => a.Value).ToArray();
            }
            else
            {
                result.DeletedFolderIds = activityUpdateResult.DeletedFolderIds.Select(a => a.ToString()).ToArray();
            }

            // Deleted group lists use the same V1 source-id lookup, with the entity type set to
            // GroupList.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && activityUpdateResult.DeletedGroupListIds.Any())
            {
                var sourceIdsForFolderIds = await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.GroupList, activityUpdateResult.DeletedGroupListIds.ToArray(), cancellationToken);

                result.DeletedGroupListIds = sourceIdsForFolderIds.Select(a => a.Value).ToArray();
            }
            else
            {
                result.DeletedGroupListIds = activityUpdateResult.DeletedGroupListIds.Select(a => a.ToString()).ToArray();
            }

            // Deleted groups use the same V1 source-id lookup, with the entity type set to Group.
            if (timeline.UpdateProtocol == TimelineUpdateProtocol.V1 && activityUpdateResult.DeletedGroupIds.Any())
            {
                var sourceIdsForFolderIds = await _timelineService.GetEntitySourceIdsAsync(timeline.TimelineKey, EntityTypes.Group, activityUpdateResult.DeletedGroupIds.ToArray(), cancellationToken);

                result.DeletedGroupIds = sourceIdsForFolderIds.Select(a => a.Value).ToArray();
            }
            else
            {
                result.DeletedGroupIds = activityUpdateResult.DeletedGroupIds.Select(a => a.ToString()).ToArray();
            }

            return result;
        }
    }
}
