/*
 * Serves the JSON endpoints behind the personal day view. These endpoints list a user's timelines,
 * offer other users whose tags can be edited, save or delete a tag on an activity, wipe activity
 * data for chosen intervals, report untagged time and store the device display order. Most actions
 * first resolve the target user through the tag-editing helper, where a null user id means the
 * signed-in user. They then make sure that user's server tag timeline exists and check access to
 * it. Every write to a timeline's activities happens inside a timeline lock taken with a
 * ten-second timeout. The time zone, day start shift and environment display settings come from a
 * snapshot of the global app settings.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView
{
    /// <summary>
    /// Every action below is routed relative to this prefix, so the client calls paths such as
    /// ui-api/personal/dayView/saveTag.
    /// </summary>
    [Route("ui-api/personal/dayView")]
    public class DayViewController : Controller
    {
        private readonly System.TimeProvider _timeProvider;

        private readonly TagService _tagService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
        private readonly TimelinesViewHelper _timelineViewHelper;
        private readonly TimelineLockService _timelineLockService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly IActivityReader _activityReader;
        private readonly IUserAccessor _userAccessor;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly UntaggedTimeReports _untaggedTimeReports;
        private readonly CyveTor.Shared.Timelines.ITimelineService _timelineService;
        private readonly ActivityService _activityService;
        private readonly ScreenshotsDeleteService _screenshotsDeleteService;
        private readonly CyveTor.Shared.Reporting.ReportService _reportService;
        private readonly ApprovedTagsService _approvedTagsService;
        private readonly CyveTor.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly TagEditingUserHelper _tagEditingUserHelper;
        private readonly IClientContextAccessor _clientContextAccessor;

        /// <summary>
        /// All collaborators arrive through dependency injection and are only stored here; the
        /// controller keeps no other state between requests.
        /// </summary>
        public DayViewController(
            System.TimeProvider timeProvider,
            TagService tagService,
            TimelinesHandlerHelper timelinesHandlerHelper,
            ServerTagTimelineService serverTagTimelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineServiceHelper timelineServiceHelper,
            TimelineLockService timelineLockService,
            IActivityReader activityReader,
            IUserAccessor userAccessor,
            TimelinesViewHelper timelineViewHelper,
            IActivityReportDatabase activityReportDatabase,
            UntaggedTimeReports untaggedTimeReports,
            CyveTor.Shared.Timelines.ITimelineService timelineService,
            ActivityService activityService,
            ScreenshotsDeleteService screenshotsDeleteService,
            CyveTor.Shared.Reporting.ReportService reportService,
            ApprovedTagsService approvedTagsService,
            CyveTor.Shared.AppSettings.GlobalAppSettings globalAppSettings,
            TagEditingUserHelper tagEditingUserHelper,
            IClientContextAccessor clientContextAccessor)
        {
            _timeProvider = timeProvider;
            _tagService = tagService;
            _serverTagTimelineService = serverTagTimelineService;
            _timelinesHandlerHelper = timelinesHandlerHelper;
            _timelineViewHelper = timelineViewHelper;
            _timelineLockService = timelineLockService;
            _activityReportDatabase = activityReportDatabase;
            _activityReader = activityReader;
            _userAccessor = userAccessor;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _untaggedTimeReports = untaggedTimeReports;
            _timelineService = timelineService;
            _activityService = activityService;
            _screenshotsDeleteService = screenshotsDeleteService;
            _reportService = reportService;
            _approvedTagsService = approvedTagsService;
            _globalAppSettings = globalAppSettings;
            _tagEditingUserHelper = tagEditingUserHelper;
            _clientContextAccessor = clientContextAccessor;
        }

        /// <summary>
        /// When userId is null or equals the signed-in user's id, no other user is looked up, and
        /// the server tag timeline is ensured for the signed-in user.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getTimelines")]
        public async Task<PersonalTimelinesResult> GetTimelines(int? userId, CancellationToken cancellationToken)
        {
            var user = userId != null && userId != _userAccessor.User.UserId
                ? await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None).ConfigureAwait(false)
                : null;

            // The server tag timeline is created before the result is built, so a user who has
            // never tagged anything still gets that timeline back in the list.
            await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user ?? _userAccessor.User, cancellationToken);

            // The second argument is userId.HasValue rather than a comparison with the current
            // user, so passing your own id (for example userId 7 when signed in as 7) still sends
            // true here.
            return await _timelineViewHelper.GetPersonalTimelineResultAsync(
                userId?.ToString() ?? _userAccessor.User.UserId.ToString(),
                userId.HasValue,
                _globalAppSettings.GetSnapshot().GetDayStartShift(),
                cancellationToken);
        }

        /// <summary>
        /// Returns the users the helper allows for tag editing, with each numeric id turned into a
        /// string for the client's user picker.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getUsersForEditing")]
        public async Task<ChooseUserForTaggingViewModel[]> GetUsersForEditing(CancellationToken cancellationToken)
        {
            var usersForLogsEditing = await _tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken);

            return usersForLogsEditing
                .Select(u => new ChooseUserForTaggingViewModel(u.Username, u.DisplayName, u.UserId.ToString()))
                .ToArray();
        }

        [Authorize]
        [HttpGet]
        [Route("checkForNewTimelines")]
        public async Task<bool> CheckForNewTimelines(
            string[] existingTimelineKeys,
            int? userId,
            CancellationToken cancellationToken)
        {
            // A null userId falls back to the signed-in user, and the flag tells the helper
            // whether an explicit user was requested.
            return await _timelineViewHelper.CheckForNewTimelines(
                existingTimelineKeys,
                userId ?? _userAccessor.User.UserId,
                userId != null,
                cancellationToken);
        }

        [Authorize]
        [HttpPost]
        [Route("saveTag")]
        public async Task<ActionResult<TimelineDetailsViewModel>> SaveTag(
            [FromBody] TagActivityModel tagActivityModel,
            CancellationToken cancellationToken)
        {
            // One snapshot is read so that the time zone and the day start shift both come from
            // the same settings state.
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var timeZone = globalAppSettingsSnapshot.GetTimeZoneInfoOrLocal();
            DayStartShift dayStartShift = globalAppSettingsSnapshot.GetDayStartShift();

            var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(tagActivityModel.UserId, CancellationToken.None).ConfigureAwait(false);

            DateOnly date = tagActivityModel.Date;
            // The day window is shifted by the configured day start and spans exactly 24 hours.
            // For example, if the shift puts the start at 04:00, the window runs from 04:00 on the
            // date to 04:00 on the next day.
            DateTime dayStartTime = date.StartDateTime(dayStartShift);
            DateTime dayEndTime = dayStartTime.AddDays(1);

            var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken);

            // The environment is loaded only to give the access check a device display name;
            // timelines without an EnvironmentId skip the lookup.
            TimelineEnvironment? environment =
                timeline.EnvironmentId != null
                    ? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                    : null;

            // The check uses TimelineAccessType.Read and the timeline's owner, device name and
            // environment. A failure throws instead of returning a status code.
            var hasAccessToTimeline = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline.OwnerId,
                timeline.GetDeviceDisplayName(environment),
                timeline.EnvironmentId,
                TimelineAccessType.Read,
                CancellationToken.None);

            if (!hasAccessToTimeline)
            {
                throw new SecurityException("Not allowed.");
            }

            // The submitted combination name is split into single tags in one casing. When the
            // activity is flagged billable, the billable label is added as one more tag, so
            // approval and the saved key both include it.
            var tags = TagUtil.GetTagCombinationDisplayKeyFromName(tagActivityModel.TagCombination).GetAllSingleTagsInSingleCasingFromTagCombination();
            if (tagActivityModel.IsBillable)
            {
                tags = tags.Append(TagLabels.Billable).ToArray();
            }

            // Approval is checked against the container for the signed-in user, not the edited
            // user. A set the container does not approve ends the request with 406 before any lock
            // is taken.
            ApprovedTagsContainer approvedTagsContainer = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken);
            if (!approvedTagsContainer.IsApproved(tags))
            {
                return StatusCode(StatusCodes.Status406NotAcceptable);
            }

            // The display key is rebuilt from the final tag array, so it reflects the billable
            // label added above.
            var tagCombination = tags.GetDisplayKey();

            // The lock is disposed only when the method returns. It therefore covers the report
            // read, the activity read, the save and the building of the response.
            using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
                timeline.TimelineKey,
                TimeSpan.FromSeconds(10),
                CancellationToken.None);

            // The report is read through the locked timeline's publish key, so it matches the
            // timeline state that the save will update.
            var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);

            // Only this timeline's activities inside the shifted day window are loaded as the
            // batch the tag service works on.
            var query = new GetActivitiesQuery.General(
                timeLines: [timeline.TimelineKey],
                dateTimeFrom: dayStartTime,
                dateTimeTo: dayEndTime);

            // The last argument is null when the signed-in user owns the timeline. Otherwise it
            // carries that user's username, so edits made on someone else's timeline pass the
            // editor's name along.
            var updateTagResult = await _tagService.SaveTagActivityAsync(
                timelineLock.Timeline,
                report,
                await _activityReader.GetBatchAsync(query, cancellationToken).ConfigureAwait(false),
                tagActivityModel.ActivityId,
                tagCombination,
                tagActivityModel.Notes,
                tagActivityModel.ActivityTimeIntervals(timeZone),
                timelineLock.Timeline.OwnerId == _userAccessor.User.UserId ? null : _userAccessor.User.Username,
                CancellationToken.None);

            // One factory instance is shared by all activity view models built for this response.
            var calculatedActivityIdFactory = new CalculatedActivityIdFactory();
            // The response rebuilds the whole day from the post-update activities. Each activity's
            // group list is resolved to its groups, and activities are sorted by start time.
            // GroupListId.Value is read for every activity, so each one is expected to have a
            // group list.
            return new TimelineDetailsViewModel(
                timeline.TimelineKey,
                timeline.Schema.Type.Name,
                Shared.TimelinesViewHelper.GetTimelineTypeName(timeline),
                false,
                false,
                null,
                CreateGroups(updateTagResult.ActivitiesAfterUpdate.GroupLists.Values, updateTagResult.ActivitiesAfterUpdate.Groups),
                updateTagResult.ActivitiesAfterUpdate.Activities.Values
                    .Select(a => new TimelineDetailsActivityViewModel(
                        a,
                        updateTagResult.ActivitiesAfterUpdate.GroupLists[a.GroupListId.Value].GroupIds.Select(id => updateTagResult.ActivitiesAfterUpdate.Groups[id]).ToList(),
                        date,
                        dayStartShift,
                        timeline.Schema.Type.Name,
                        calculatedActivityIdFactory: calculatedActivityIdFactory))
                    .OrderBy(a => a.StartTime)
                    .ToArray());
        }

        /// <summary>
        /// Follows the same user resolution, timeline creation and access check as SaveTag. It then
        /// deletes the single activity by id under the timeline lock. No cancellation token is
        /// accepted, so the request cannot be cancelled once started.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("deleteTag")]
        public async Task DeleteTag(int activityId, int? userId)
        {
            var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None).ConfigureAwait(false);

            var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, CancellationToken.None);
            TimelineEnvironment? environment = timeline.EnvironmentId != null
                ? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None)
                : null;

            var hasAccessToTimeline = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline.OwnerId,
                timeline.GetDeviceDisplayName(environment),
                timeline.EnvironmentId,
                TimelineAccessType.Read,
                CancellationToken.None);

            if (!hasAccessToTimeline)
            {
                throw new SecurityException("Not allowed.");
            }

            using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
                timeline.TimelineKey,
                TimeSpan.FromSeconds(10),
                CancellationToken.None);
            await _activityService.DeleteActivitiesAsync(timelineLock.Timeline, [activityId], null, CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("deleteDataByDay")]
        public async Task<TimelineLastChangeViewModel[]> DeleteDataByDay(
            [FromBody] DeleteDataByDayModel deleteDataByDayModel)
        {
            // Asserts that the requested user may be edited before anything is read or deleted; a
            // null UserId is passed through to the helper unchanged.
            await _tagEditingUserHelper
                .AssertUserForTagEditingAsync(deleteDataByDayModel.UserId, CancellationToken.None);

            TimeZoneInfo timeZone = _globalAppSettings.GetSnapshot().GetTimeZoneInfoOrLocal();
            // The selected intervals are converted to local time with the configured zone and
            // truncated to DateTimeSeconds. The same array is reused for every timeline and for
            // the screenshot marking.
            var selections = deleteDataByDayModel.ActivityTimeIntervals(timeZone)
                .Select(t => Interval.Create((DateTimeSeconds)t.StartLocal, (DateTimeSeconds)t.EndLocal))
                .ToArray();
            // Collects one entry per timeline that actually changed, so the client can refresh
            // only those.
            var changedTimelines = new List<TimelineLastChangeViewModel>();

            foreach (var environment in deleteDataByDayModel.EnvironmentIds)
            {
                // Timelines are fetched one environment at a time. The second argument is true
                // only when no UserId was given, which ties the lookup to the signed-in user in
                // that case.
                var timelinesResult =
                    await _timelinesHandlerHelper.GetTimelinesAsync(
                        null,
                        deleteDataByDayModel.UserId == null,
                        [environment],
                        null,
                        IncludeTimelineSourceType.WithPublicChangeLog,
                        CancellationToken.None);

                // For an explicit user, the list is narrowed to timelines that user owns and that
                // pass the EditContent authorization. The result is then rebuilt, keeping the
                // original environments and users.
                if (deleteDataByDayModel.UserId != null)
                {
                    var authorizedTimelines = await _timelineServiceHelper.GetAuthorizedTimelinesAsync(
                        timelinesResult.Timelines.Where(t => t.OwnerId == deleteDataByDayModel.UserId).ToArray(),
                        Operation.EditContent,
                        CancellationToken.None
                    );
                    timelinesResult = new GetTimelinesResult(
                        authorizedTimelines,
                        timelinesResult.TimelineEnvironments,
                        timelinesResult.Users);
                }

                // Each timeline gets its own lock. Because the using declaration is inside the
                // loop body, each lock is released before the next timeline is locked.
                foreach (var timeline in timelinesResult.Timelines)
                {
                    using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
                        timeline.TimelineKey,
                        TimeSpan.FromSeconds(10),
                        CancellationToken.None);

                    var (updatedTimeline, changes) = await _activityService.DeleteActivitiesAsync(
                        timelineLock.Timeline, selections, CancellationToken.None);

                    // Timelines whose deletion produced no changes are left out. For the others,
                    // the id of the last change is formatted as the timeline's new last-change
                    // marker.
                    if (changes.Any())
                        changedTimelines.Add(new TimelineLastChangeViewModel()
                        {
                            TimelineKey = updatedTimeline.TimelineKey,
                            LastChange = changes.Last().ChangeId.Format()
                        });
                }
            }

            // Screenshot marking is started but not awaited, so the response can return before the
            // marking finishes. It covers the same user, environments and intervals as the
            // activity deletion.
            _screenshotsDeleteService
                .MarkScreenshotsForDeletionByIntervalAsync(
                    deleteDataByDayModel.UserId ?? _userAccessor.User.UserId,
                    deleteDataByDayModel.EnvironmentIds,
                    selections,
                    ScreenshotDeleteReason.Delete,
                    CancellationToken.None)
                .Forget();

            return changedTimelines.ToArray();
        }

        /// <summary>
        /// Reports untagged time for a single day. With no dayDate, the date is taken from the
        /// client context's time rather than the server clock.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("untagged")]
        public async Task<object> GetUntagged(DateOnly? dayDate, int? userId, CancellationToken cancellationToken)
        {
            await _tagEditingUserHelper.AssertUserForTagEditingAsync(userId, CancellationToken.None);

            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            var date = dayDate?.ToDate() ?? _clientContextAccessor.Context.Time.DateTime.ToDate();

            var timelines = await GetTimelinesAsync(userId ?? _userAccessor.User.UserId, cancellationToken);
            // For every tag timeline with at least one change, this waits up to five seconds for
            // the Activity report to reach that change's sequence. This lets the untagged report
            // include recent edits; timelines with no change are not waited on.
            await Task.WhenAll(timelines
                .Where(x => x.GetLastChangeId() != null)
                .Select(x => _reportService.WaitForReportAsync("Activity", x.PublishKey, x.GetLastChangeId().Sequence, TimeSpan.FromSeconds(5), cancellationToken)));

            // The query uses the same date as both start and end, together with the day start
            // shift, for the resolved user.
            var result = await _untaggedTimeReports.GetAsync(
                    new GetUntaggedTimeQuery(date, date, dayStartShift, userId ?? _userAccessor.User.UserId),
                    cancellationToken)
                .ConfigureAwait(false);

            // Time is labelled as coming from history, and the shift is passed on so the view
            // model can place intervals on the shifted day.
            return DayViewUntaggedTimeViewModel.CreateFromResult(result, UntaggedTimeActiveTimeSource.History, dayStartShift);
        }

        [Authorize]
        [HttpPost]
        [Route("saveDeviceOrder")]
        public async Task<ActionResult> SaveDeviceOrder(
            [FromBody] SaveEnvironmentDisplaySettingsModel? saveEnvironmentDisplaySettingsModel)
        {
            // The assertion runs before the null check, so a null body reaches the helper with a
            // null user id before the 400 is returned.
            await _tagEditingUserHelper.AssertUserForTagEditingAsync(saveEnvironmentDisplaySettingsModel?.UserId, CancellationToken.None);

            if (saveEnvironmentDisplaySettingsModel == null)
            {
                return BadRequest("Nothing to save.");
            }

            // Any entry with a null or empty EnvironmentId rejects the whole request, so no
            // partial order is stored.
            if (saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Any(e => string.IsNullOrEmpty(e.EnvironmentId)))
            {
                return BadRequest("EnvironmentId must have a value.");
            }

            var globalAppSettings = _globalAppSettings.GetSnapshot();
            var environmentDisplaySettings = globalAppSettings.GetEnvironmentDisplay();

            // Visible devices get a null visibility and hidden ones get
            // EnvironmentVisibility.Hidden. The array order is the saved display order.
            var newEnvironmentDisplayItems = saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel
                .Select(d => new EnvironmentDisplayItem(
                    d.EnvironmentId,
                    d.IsVisible ? null : EnvironmentVisibility.Hidden
                )).ToArray();

            // The updater is disposed at method end; changes made through it take effect only when
            // CommitAsync is called below.
            using var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);

            // Without a UserId, the signed-in user's own environment list is replaced and every
            // other-user entry is kept as is.
            if (saveEnvironmentDisplaySettingsModel.UserId == null)
            {
                updater.SetEnvironmentDisplay(new EnvironmentDisplaySettings(
                    newEnvironmentDisplayItems,
                    environmentDisplaySettings?.OtherUsers
                ));
            }
            else
            {
                // Any existing entry for the edited user is dropped and a fresh one appended. For
                // example, if entries exist for users 3 and 5 and user 5 is saved, the result
                // keeps user 3 followed by the new entry for user 5. The signed-in user's own list
                // is carried over unchanged.
                var otherUserSettings = (environmentDisplaySettings?.OtherUsers ?? []).Where(e => e.UserId != saveEnvironmentDisplaySettingsModel.UserId);

                updater.SetEnvironmentDisplay(
                    new EnvironmentDisplaySettings(
                        environmentDisplaySettings?.Environments,
                        otherUserSettings.Append(new EnvironmentDisplaySettingsForOtherUsers(
                            newEnvironmentDisplayItems,
                            saveEnvironmentDisplaySettingsModel.UserId.Value
                        )).ToArray()
                    )
                );
            }

            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);

            return Ok();
        }

        /// <summary>
        /// Builds one group view model per group list by looking up each group id in the
        /// dictionary. The name and billable flag come from the group set. The color is resolved
        /// from the list color and the groups' colors and skip flags, then prefixed with "#" for
        /// CSS.
        /// </summary>
        private TimelineDetailsGroupViewModel[] CreateGroups(
            IEnumerable<ReportGroupList> groupLists,
            IDictionary<int, ReportGroup> groups)
        {
            return groupLists.Select(gl => new
            {
                GroupList = gl,
                Groups = gl.GroupIds.Select(id => groups[id]).ToArray(),
            }).Select(x =>
                new TimelineDetailsGroupViewModel
                {
                    GroupId = x.GroupList.GroupListId.ToString(),
                    DisplayName = TimelinesViewHelper.GetTagName(x.Groups),
                    IsBillable = TimelinesViewHelper.IsTagBillable(x.Groups),
                    Color = "#" + TagUtil.GetColor(
                        x.GroupList.Color,
                        x.Groups,
                        g => g.Color,
                        g => g.SkipColor)
                }).ToArray();
        }

        /// <summary>
        /// Returns only timelines whose schema is the tag or tag-combination schema and whose owner
        /// is the given user. These are the timelines whose Activity reports GetUntagged waits on.
        /// </summary>
        private async Task<CyveTor.Shared.Timelines.Timeline[]> GetTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var schemaNames = new[]
                {
                    ReportGroupType.Tag,
                    ReportGroupType.TagCombination
                }
                .Select(ReportGroupTypeMap.GetSchemaName)
                .ToArray();

            // All timelines are fetched and then filtered in memory, first by schema name and then
            // by owner.
            return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => schemaNames.Contains(t.Schema.Type.Name))
                .Where(t => t.OwnerId == userId)
                .ToArray();
        }
    }
}
