/*
 * Merges the work intervals of several timelines into one WorkTimelineTimes. It spans the earliest
 * start date to the latest end date and unions each interval set. Tagged time marked inactive is
 * then cut out of every active interval.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using System.Linq;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

[PublicAPI]
public static class WorkTimelineTimesExtensions
{
	public static WorkTimelineTimes JoinTimes(this WorkTimelineTimes[] times)
	{
		if (!times.Any())
		{
			// An empty array yields null rather than an empty result.
			return null;
		}

		// Inactive tagged time is a subset of tagged time in Create, so entries without tagged
		// times add nothing here.
		var nonEmpty = times.Where(t => t.TaggedTimes.Any()).ToArray();
		var tagTimes = nonEmpty.SelectMany(t => t.TaggedTimes).JoinIntervals().ToArray();
		var inactiveTaggedTimes = nonEmpty.SelectMany(t => t.InactiveTaggedTimes).JoinIntervals().ToArray();

		return new WorkTimelineTimes(
			times.Min(t => t.FirstActivityStartDate),
			times.Max(t => t.LastActivityEndDate),
			times.SelectMany(t => t.ActiveTimes.SubtractIntervals(inactiveTaggedTimes)).JoinIntervals().ToArray(),
			tagTimes,
			inactiveTaggedTimes,
			times.SelectMany(t => t.ComputerUsageActiveTimes).JoinIntervals().ToArray());
	}
}
