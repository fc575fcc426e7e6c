/*
 * Turns one activity timeline into a per-owner, per-environment set of work intervals, and groups
 * such records by user or by user and environment. Create gets a filter from GetIsActive, chosen
 * by the timeline's schema and the active-time settings. It then builds the active, all-tagged,
 * inactive-tagged and active computer-usage interval sets through GetJoinedOrderedIntervals and
 * stores them with the shifted first and last activity dates. The grouping classes map each record
 * to a key and map each key back to a user id.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

[PublicAPI]
public record WorkTimeline(int OwnerId, string EnvironmentId, WorkTimelineTimes Times)
{
	public static WorkTimeline Create(ActivityTimeTimeline timeline, DayStartShift daysStartShift, ServerActiveTimeSettings activeTimeSettings)
	{
		// A null filter means this schema does not count toward active time under the current
		// settings.
		var getIsActive = GetIsActive(timeline.SchemaName, activeTimeSettings);

		// These filtered intervals become the ActiveTimes slot of WorkTimelineTimes, whether they
		// come from tags or from computer usage.
		var tagTimes = getIsActive == null ? [] : GetJoinedOrderedIntervals(timeline.ActivityTimes.Where(a => getIsActive(a))).ToArray();

		// Only tag timelines fill this set, with every tagged interval regardless of the filter.
		var allTaggedTimes = timeline.SchemaName == ChangeLogSchemas.Tag.Type.Name ? GetJoinedOrderedIntervals(timeline.ActivityTimes).ToArray() : [];

		// Inactive tagged time is tagged time that the tag filter did not mark active. It is empty
		// when active time comes only from computer usage.
		var inactiveTaggedTimes = timeline.SchemaName != ChangeLogSchemas.Tag.Type.Name || activeTimeSettings.Source is
			(ActiveTimeSource.ComputerUsage or ActiveTimeSource.ActiveComputerUsage)
				? []
				: allTaggedTimes.SubtractIntervals(tagTimes).ToArray();

		// An IsActive of null counts as active here, so only entries explicitly marked inactive
		// are dropped.
		var computerActiveUsage = timeline.SchemaName != ChangeLogSchemas.ComputerUsage.Type.Name
			? []
			: GetJoinedOrderedIntervals(timeline.ActivityTimes.Where(a => a.IsActive != false)).ToArray();


		return new WorkTimeline(
			timeline.OwnerId,
			timeline.EnvironmentId,
			new WorkTimelineTimes(
				timeline.FirstActivityStartTime.ShiftedStartDate(daysStartShift),
				timeline.LastActivityEndTime.ShiftedEndDate(daysStartShift),
				tagTimes,
				allTaggedTimes,
				inactiveTaggedTimes,
				computerActiveUsage));
	}

	/// <summary>
	/// Each activity's start and end become second-precision DateTimeSeconds, pass through
	/// JoinIntervals, and are then sorted by start.
	/// </summary>
	private static IEnumerable<Interval<DateTimeSeconds>> GetJoinedOrderedIntervals(IEnumerable<ActivityTime> activityTimes) => activityTimes
		.Select(a => Interval.Create((DateTimeSeconds)a.StartTime.DateTime, (DateTimeSeconds)a.EndTime.DateTime)).JoinIntervals()
		.OrderBy(a => a.Start);

	private static Func<ActivityTime, bool> GetIsActive(string schemaName, ServerActiveTimeSettings activeTimeSettings)
	{
		// The 'is' pattern binds tighter than &&, so the schema must match and the source must be
		// one of the three listed values.
		if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name && activeTimeSettings.Source is ActiveTimeSource.ComputerUsage or
			    ActiveTimeSource.ActiveComputerUsage or ActiveTimeSource.Both)
		{
			return a => a.IsActive != false;
		}

		if (schemaName == ChangeLogSchemas.Tag.Type.Name && activeTimeSettings.Source is ActiveTimeSource.Tag or
			    ActiveTimeSource.Both)
		{
			if (activeTimeSettings.Type == ActiveTagsType.All)
			{
				return _ => true;
			}

			if (activeTimeSettings.Type == ActiveTagsType.OnlyFollowing)
			{
				// An activity is active when its name starts with any configured tag, ignoring
				// case; for example, tag "dev" matches "Development". An empty tag list makes
				// nothing active.
				return a => activeTimeSettings.Tags.Any(t => a.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase));
			}

			if (activeTimeSettings.Type == ActiveTagsType.AllExceptFollowing)
			{
				// An activity is active only when no configured tag is a prefix of its name; an
				// empty tag list makes every activity active.
				return a => activeTimeSettings.Tags.All(t => !a.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase));
			}
		}

		// Other schemas, sources or tag types reach here, which leaves Create with no active
		// intervals.
		return null;
	}
}

public abstract class WorkTimelineGrouping<TGroup>
{
	/// <summary>
	/// The private constructor limits subclasses to the nested types below.
	/// </summary>
	private WorkTimelineGrouping()
	{
	}

	public abstract TGroup GetGroup(WorkTimeline timeline);

	public abstract int GetUserId(TGroup group);

	public static readonly WorkTimelineGrouping<int> ByU = new WorkTimelineGrouping<TGroup>.ByUser();

	public class ByUser : WorkTimelineGrouping<int>
	{
		public override int GetGroup(WorkTimeline timeline) => timeline.OwnerId;

		public override int GetUserId(int group) => group;
	}

	/// <summary>
	/// Groups by owner and environment, so one user can produce several groups.
	/// </summary>
	public class ByUserEnvironment : WorkTimelineGrouping<UserEnvironment>
	{
		public override UserEnvironment GetGroup(WorkTimeline timeline) => new(timeline.OwnerId, timeline.EnvironmentId);

		public override int GetUserId(UserEnvironment group) => group.UserId;
	}
}

/// <summary>
/// Shares one instance of each grouping so callers need not construct them.
/// </summary>
public static class WorkTimelineGrouping
{
	public static readonly WorkTimelineGrouping<int> ByUser = new WorkTimelineGrouping<int>.ByUser();

	public static readonly WorkTimelineGrouping<UserEnvironment> ByUserEnvironment = new WorkTimelineGrouping<UserEnvironment>.ByUserEnvironment();
}
