/*
 * Saves a tag combination onto activities in the requesting user's server tag timeline and returns
 * the updated card for one day. Handle resolves the user and the timeline, checks access, builds
 * and approves the tag set, and then takes the timeline lock. While holding the lock it loads the
 * report and the activities for the whole days the request covers, and delegates the save to
 * TagService. It then narrows the result to activities touching request.Date, collects their group
 * lists and groups, and builds the card. The private helpers expand the requested intervals into
 * zoned time intervals and project group lists into view models.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using System.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class SaveTagRequestHandler : IRequestHandler<SaveTagRequest, SaveTagResponse>
{
	private readonly TagService _tagService;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TimelineLockService _timelineLockService;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly IActivityReader _activityReader;
	private readonly IUserAccessor _userAccessor;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly ApprovedTagsService _approvedTagsService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TagEditingUserHelper _tagEditingUserHelper;

	public SaveTagRequestHandler(
		TagService tagService,
		ServerTagTimelineService serverTagTimelineService,
		TimelineLockService timelineLockService,
		IActivityReportDatabase activityReportDatabase,
		IActivityReader activityReader,
		IUserAccessor userAccessor,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		TimelineServiceHelper timelineServiceHelper,
		GlobalAppSettings globalAppSettings,
		TagEditingUserHelper tagEditingUserHelper,
		ApprovedTagsService approvedTagsService)
	{
		_tagService = tagService;
		_serverTagTimelineService = serverTagTimelineService;
		_timelineLockService = timelineLockService;
		_activityReportDatabase = activityReportDatabase;
		_activityReader = activityReader;
		_userAccessor = userAccessor;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineServiceHelper = timelineServiceHelper;
		_globalAppSettings = globalAppSettings;
		_tagEditingUserHelper = tagEditingUserHelper;
		_approvedTagsService = approvedTagsService;
	}

	public async Task<SaveTagResponse> Handle(SaveTagRequest request, CancellationToken cancellationToken)
	{
		// One snapshot supplies both the day start shift and the time zone, so every date
		// calculation below uses the same settings.
		var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
		var dayStartShift = globalAppSettingsSnapshot.GetDayStartShift();

		var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, CancellationToken.None).ConfigureAwait(false);
		var serverTagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken);
		// The environment stays null when the timeline has no environment id, and
		// GetDeviceDisplayName receives that null.
		var serverTagTimelineEnvironment = serverTagTimeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(serverTagTimeline.EnvironmentId, cancellationToken);

		// The check asks only for Read access, and a false result throws SecurityException before
		// any tag parsing, locking or writing happens.
		var hasAccessToServerTagTimeline = await _timelineServiceHelper.HasAccessToTimelineAsync(
			serverTagTimeline.OwnerId,
			serverTagTimeline.GetDeviceDisplayName(serverTagTimelineEnvironment),
			serverTagTimeline.EnvironmentId,
			TimelineAccessType.Read,
			CancellationToken.None);

		if (!hasAccessToServerTagTimeline)
			throw new SecurityException("Not allowed.");

		// The requested combination is normalised to its display key and then split into single
		// tags in one casing, so casing differences don't produce distinct tags.
		var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(request.TagCombination));

		// The billable label becomes an ordinary tag, so both the approval check and the resulting
		// display key include it.
		if (request.IsBillable)
			tags = tags.Append(TagLabels.Billable).ToArray();

		var approvedTags = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken);
		// An unapproved set returns 406 with no model instead of throwing, and it does so before
		// the timeline lock is taken.
		if (!approvedTags.IsApproved(tags))
			return new SaveTagResponse(null, StatusCodes.Status406NotAcceptable);

		var tagCombination = tags.GetDisplayKey();

		// The using declaration keeps the lock until Handle returns, so the report read, the save
		// and the card building all happen under it; acquisition waits up to 10 seconds.
		using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
			serverTagTimeline.TimelineKey,
			TimeSpan.FromSeconds(10),
			CancellationToken.None);

		var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);

		// The query covers whole shifted days: for example, intervals 09:00–10:00 on one date and
		// 14:00–15:00 on the next date give a range from the start of the first date to the end of
		// the second, each shifted by dayStartShift. Min and Max throw if TimeIntervals is empty.
		var startDateTimeActivity = DateOnly.FromDateTime(request.TimeIntervals.Min(x => x.Start)).StartDateTime(dayStartShift);
		var endDateTimeActivity = DateOnly.FromDateTime(request.TimeIntervals.Max(t => t.End)).EndDateTime(dayStartShift);

		var getActivitiesQuery = new GetActivitiesQuery.General(
			[serverTagTimeline.TimelineKey],
			startDateTimeActivity,
			endDateTimeActivity);

		var activityReaderResult = await _activityReader
			.GetBatchAsync(getActivitiesQuery, cancellationToken)
			.ConfigureAwait(false);

		var result = await _tagService.SaveTagActivityAsync(
			timelineLock.Timeline,
			report,
			activityReaderResult,
			request.ActivityId,
			tagCombination,
			request.Notes,
			GetActivityTimeIntervals(request.TimeIntervals, request.EachDay, request.OnlyWeekdays, globalAppSettingsSnapshot.GetTimeZoneInfoOrLocal()),
			timelineLock.Timeline.OwnerId == _userAccessor.User.UserId ? null : _userAccessor.User.Username,
			CancellationToken.None);

		// An activity is kept when its shifted start date is on or before request.Date and its
		// shifted end date is on or after it, so multi-day activities that span the date are
		// included.
		var activitiesAfterUpdate = result.ActivitiesAfterUpdate.Activities.Values.Where(a =>
			a.StartTime.AsStartDateOnly(dayStartShift) <= request.Date &&
			a.EndTime.AsEndDateOnly(dayStartShift) >= request.Date).ToArray();

		if (activitiesAfterUpdate.Length == 0)
		{
			return new SaveTagResponse(null);
		}

		// Activities without a group list id are dropped here before the group lists are looked
		// up.
		var groupListIdsForDate = activitiesAfterUpdate.Select(a => a.GroupListId).WhereNotNull().Distinct().ToHashSet();

		var groupListsForDate = result
				.ActivitiesAfterUpdate
				.GroupLists
				.Where(gl => groupListIdsForDate.Contains(gl.Key))
				.Select(gl => gl.Value)
				.ToArray();

		var groupIdsForDate = groupListsForDate
			.SelectMany(a => a.GroupIds ?? Array.Empty<int>())
			.Distinct()
			.ToHashSet();

		var groupsForDate = result
			.ActivitiesAfterUpdate
			.Groups
			.Where(g => groupIdsForDate.Contains(g.Key))
			.ToDictionary(g => g.Key, g => g.Value);

		var calculatedActivityIdFactory = new CalculatedActivityIdFactory();

		// The activity view models are ordered by start time, and the groups for the card come
		// only from group lists that are referenced on this date.
		var card = new TimelineDetailsViewModel(
			serverTagTimeline.TimelineKey,
			serverTagTimeline.Schema.Type.Name,
			TimelinesViewHelper.GetTimelineTypeName(serverTagTimeline),
			false,
			false,
			null,
			CreateGroups(groupListsForDate, groupsForDate),
			activitiesAfterUpdate
				.Select(a => new TimelineDetailsActivityViewModel(a, result.ActivitiesAfterUpdate.GroupLists[a.GroupListId!.Value].GroupIds.Select(id => result.ActivitiesAfterUpdate.Groups[id]).ToList(), request.Date, dayStartShift, serverTagTimeline.Schema.Type.Name, translation: null, calculatedActivityIdFactory))
				.OrderBy(a => a.StartTime)
				.ToArray());

		return new SaveTagResponse(TimelineDetailsModel.CreateFromViewModel(card));
	}

	/// <summary>
	/// Each requested interval is expanded by SaveTagHelper, which can turn one interval into
	/// several when eachDay or onlyWeekdays is set. Each piece is then given the offsets of the
	/// configured time zone.
	/// </summary>
	private ActivityTimeInterval[] GetActivityTimeIntervals(TagTimeInterval[] timeIntervals, bool eachDay, bool onlyWeekdays, TimeZoneInfo timeZone)
	{
		// Daily repetition is allowed only for a single interval; two intervals combined with
		// eachDay throw before any expansion.
		if (timeIntervals.Length > 1 & eachDay)
			throw new ArgumentException("Cannot have multiple time intervals when eachDay is true.");

		return timeIntervals
			.SelectMany(i => SaveTagHelper.GetTagTimeIntervals((DateTimeSeconds)i.Start, (DateTimeSeconds)i.End, eachDay, onlyWeekdays))
			.Select(x => Create(x, timeZone))
			.ToArray();
	}

	/// <summary>
	/// Start and end each take the zone offset at their own local time, so an interval that crosses
	/// a daylight-saving change gets two different offsets.
	/// </summary>
	private ActivityTimeInterval Create(Interval<DateTimeSeconds> timeInterval, TimeZoneInfo timeZone)
	{
		var start = new DateTimeOffset((DateTime)timeInterval.Start, timeZone.GetUtcOffset((DateTime)timeInterval.Start));
		var end = new DateTimeOffset((DateTime)timeInterval.End, timeZone.GetUtcOffset((DateTime)timeInterval.End));
		return ActivityTimeInterval.CreateValidOrNull(start, end);
	}

	/// <summary>
	/// Each group list yields one view model, with its ids resolved through the groups dictionary;
	/// an id missing from the dictionary makes the indexer throw KeyNotFoundException. The color
	/// gets a "#" prefix.
	/// </summary>
	private TimelineDetailsGroupViewModel[] CreateGroups(IEnumerable<ReportGroupList> groupLists, IDictionary<int, ReportGroup> groups)
	{
		return groupLists.Select(gl => new { GroupList = gl, Groups = gl.GroupIds.Select(id => groups[id]).ToArray() })
			.Select(x => new TimelineDetailsGroupViewModel
			{
				GroupId = x.GroupList.GroupListId.ToString(),
				DisplayName = TimelinesViewHelper.GetTagName(x.Groups),
				IsBillable = TimelinesViewHelper.IsTagBillable(x.Groups),
				Color = "#" + TagUtil.GetColor(x.GroupList.Color, x.Groups, g => g.Color, g => g.SkipColor),
			})
			.ToArray();
	}
}
