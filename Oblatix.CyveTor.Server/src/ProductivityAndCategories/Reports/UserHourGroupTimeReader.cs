/*
 * Streams per-user, per-hour time totals for activity groups from the activity report database.
 * Each row's common group id is turned back into an assignment group, then into a caller-defined
 * activity type. GetAsync loads the timelines, their owners and those users' effective
 * productivity assignments. It then maps the assignment groups to database common ids through
 * GetAssignmentGroupByCommonGroupIdAsync, which keeps a cache on the instance across calls. One
 * database query runs per report group type that has both timelines and common ids, and the rows
 * are filtered before being yielded.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public class UserHourGroupTimeReader(
	ITimelineService timelineService,
	IUserDatabase userDatabase,
	IActivityReportDatabase activityReportDatabase,
	CommonReportingQueries commonReportingQueries,
	GlobalAppSettings appSettings,
	ProductivityAssignmentsReader productivityAssignmentsReader) : ICacheThings
{
	private readonly ITimelineService _timelineService = timelineService;
	private readonly IUserDatabase _userDatabase = userDatabase;
	private readonly IActivityReportDatabase _activityReportDatabase = activityReportDatabase;
	private readonly CommonReportingQueries _commonReportingQueries = commonReportingQueries;
	private readonly GlobalAppSettings _appSettings = appSettings;
	private readonly ProductivityAssignmentsReader _productivityAssignmentsReader = productivityAssignmentsReader;

	/// <summary>
	/// Remembers the common id found for each assignment group so later calls can skip the database
	/// lookup; entries expire after ten minutes.
	/// </summary>
	private readonly LruCache<AssignmentGroup, int> _commonIdByAssignmentGroupCache = new(
		capacity: 1_000_000,
		expiration: TimeSpan.FromMinutes(10));

	/// <summary>
	/// Rows are yielded lazily while the database stream is read. getActivityType maps an
	/// assignment value to the reported type, or to null to skip that row. Assignments whose type
	/// equals ignoreActivityType are removed before any lookup.
	/// </summary>
	public async IAsyncEnumerable<UserHourGroupTime<TActivityType>> GetAsync<TActivityType>(
		UserHourGroupTimeQuery query,
		Func<AssignmentValue, TActivityType?> getActivityType,
		TActivityType ignoreActivityType,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
		where TActivityType : struct
	{
		using var _ = Profiler.Task($"{nameof(UserHourGroupTimeReader)}.{nameof(GetAsync)}");

		// One snapshot feeds both the hour-table queries and the per-row shifting, so both use the
		// same day-start shift.
		var appSettingsSnapshot = _appSettings.GetSnapshot();
		var dayStartShift = appSettingsSnapshot.GetDayStartShift();

		var tableQueries = _commonReportingQueries.GetHourQueryByTable(
			from: query.From.ToDate(),
			to: query.To.ToDate(),
			overrideFs1: true,
			dayStartShift);

		// A null TimelineFilter keeps every timeline.
		var timelines = (await _timelineService
				.GetTimelinesAsync(cancellationToken)
				.ConfigureAwait(false))
			.Where(t => query.TimelineFilter?.Invoke(t) ?? true)
			.ToArray();

		var users = await _userDatabase.GetAsync(
				UserDatabaseQuery.All.WithUserIds(timelines.Select(t => t.OwnerId).Distinct().ToArray()),
				cancellationToken)
			.ConfigureAwait(false);

		// Timelines whose owners did not come back from the user database are dropped when the
		// timelines are grouped below.
		var userIds = users.Select(u => u.UserId).ToHashSet();

		var productivityAssignments = (await _productivityAssignmentsReader
			.GetAsync(cancellationToken)
			.ConfigureAwait(false));
		// Ignored assignments never reach the common-id lookup, so their rows find no assignment
		// group and are skipped.
		var assignments = productivityAssignments.AllExcludingBrowsers
			.Where(kv => !getActivityType(kv.Value).Equals(ignoreActivityType));
		var assignmentsByUserId = AssignmentResolver.GetEffectiveAssignmentsByUserId(
			users, assignments);

		var assignmentGroupByCommonId = (await GetAssignmentGroupByCommonGroupIdAsync(
				assignmentsByUserId.SelectMany(kv => kv.Value.Keys).Distinct(),
				cancellationToken)
			.ConfigureAwait(false));

		// Timelines whose schema is neither applications nor documents get a null key and are
		// removed. Each bucket maps publish key to owner id, and ToDictionary throws if two
		// timelines in one bucket share a publish key.
		var timelineByReportGroupType = timelines
			.Where(t => userIds.Contains(t.OwnerId))
			.GroupBy(keySelector: GetReportGroupType<TActivityType>)
			.Where(g => g.Key.HasValue)
			.ToDictionary(
				keySelector: g => g.Key.MustNotBeNull(),
				elementSelector: g => g.ToDictionary(
					keySelector: t => t.PublishKey,
					elementSelector: t => t.OwnerId));

		// Common ids are grouped by their assignment group's report type, so each query asks only
		// for ids of the matching type.
		var assignmentGroupCommonIdsByGroupType = assignmentGroupByCommonId
			.GroupBy(keySelector: a => a.Value.GroupType.ToReportGroupType())
			.Select(selector: g => (g.Key, commonIds: g.Select(c => c.Key).ToArray()));

		foreach ((var commonAssignmentGroupType, var commonIds) in assignmentGroupCommonIdsByGroupType)
		{
			if (!timelineByReportGroupType.TryGetValue(
					commonAssignmentGroupType,
					out var timelinePublishKeyToUserId))
			{
				continue;
			}

			var reportRows = _activityReportDatabase.GetTotalSecondsByCommonGroupAndTimelineHourAsync(
				timelinePublishKeyToUserId.Keys.ToArray(),
				commonIds,
				commonAssignmentGroupType,
				tableQueries,
				cancellationToken);

			await foreach (var row in reportRows.ConfigureAwait(false))
			{
				// The date and the day-of-week filter use the hour after the day-start shift. The
				// hour-of-day filter and the yielded Hour use the row's unshifted time.
				var hour = row.Hour.ShiftedStartDate(dayStartShift);
				if (query.DaysOfWeek != null && !query.DaysOfWeek.Contains(hour.DayOfWeek))
				{
					continue;
				}

				var timeOnlyHours = row.Hour.Time;
				if (query.HoursOfDay != null && !query.HoursOfDay.ContainsStartHour(timeOnlyHours))
				{
					continue;
				}

				var userId = timelinePublishKeyToUserId[row.TimelinePublishKey];
				if (!assignmentGroupByCommonId.TryGetValue(row.CommonGroupId, out var assignmentGroup))
				{
					continue;
				}

				// The value comes from this user's own effective assignments, so users with
				// different assignments can report the same group as different activity types.
				var activityType = getActivityType(assignmentsByUserId[userId][assignmentGroup]);
				if (activityType == null)
				{
					continue;
				}

				// Casting TotalSeconds to long drops any fractional seconds.
				yield return new UserHourGroupTime<TActivityType>(
					UserId: userId,
					Date: hour,
					Hour: (TimeOnlyHours)timeOnlyHours,
					GroupId: activityType.Value,
					TotalTime: new TimeSpanSeconds((long)row.TotalSeconds));
			}
		}
	}

	/// <summary>
	/// Only the timeline's schema name decides the result; TActivityType plays no part.
	/// </summary>
	internal static ReportGroupType? GetReportGroupType<TActivityType>(Timeline timeline) where TActivityType : struct
	{
		return timeline.Schema.Type.Name switch
		{
			"CyveTor/Applications" => ReportGroupType.Application0000Shift,
			"CyveTor/Documents" => ReportGroupType.Document0000Shift,
			_ => null
		};
	}

	/// <summary>
	/// Cached groups go straight into the result. The rest are keyed by group type byte and a hash
	/// of the group key, then resolved in one database call. Groups with no id returned are left
	/// out and stay uncached, so they are queried again on the next call.
	/// </summary>
	private async Task<Dictionary<int, AssignmentGroup>> GetAssignmentGroupByCommonGroupIdAsync(
		IEnumerable<AssignmentGroup> assignmentGroupKeys,
		CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task($"{nameof(UserHourGroupTimeReader)}.{nameof(GetAssignmentGroupByCommonGroupIdAsync)}");

		var notCachedAssignmentGroupKeyByCommonKey = new Dictionary<ActivityReportCommonKey, AssignmentGroup>();
		var result = new Dictionary<int, AssignmentGroup>();

		foreach (var assignmentGroupKey in assignmentGroupKeys)
		{
			if (_commonIdByAssignmentGroupCache.TryGetValue(assignmentGroupKey, out var cachedId))
			{
				result.Add(cachedId, assignmentGroupKey);
			}
			else
			{
				notCachedAssignmentGroupKeyByCommonKey.Add(
					new ActivityReportCommonKey(
						GroupType: (byte)assignmentGroupKey.GroupType.ToReportGroupType(),
						GroupKeyHash: ReportHelper.CreateKeyHash(assignmentGroupKey.GroupKey)),
					assignmentGroupKey);
			}
		}

		Profiler.Info(
			name: nameof(notCachedAssignmentGroupKeyByCommonKey) + ".Count",
			info: notCachedAssignmentGroupKeyByCommonKey.Count.ToString());

		var commonGroupIdsByCommonKey = await _activityReportDatabase
			.GetCommonGroupIdsAsync(notCachedAssignmentGroupKeyByCommonKey.Keys, cancellationToken)
			.ConfigureAwait(false);

		// Result.Add throws if a newly found id is already present from the cache.
		foreach ((var commonKey, var commonId) in commonGroupIdsByCommonKey)
		{
			var assignmentGroup = notCachedAssignmentGroupKeyByCommonKey[commonKey];

			result.Add(commonId, assignmentGroup);

			_commonIdByAssignmentGroupCache.Add(assignmentGroup, commonId);
		}

		return result;
	}

	/// <summary>
	/// Clears every cached common id, so the next lookup goes to the database.
	/// </summary>
	public void EnableCache(bool enabled)
	{
		_commonIdByAssignmentGroupCache.Clear();
	}
}
