using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// Report parameters; TimelineFilter picks timelines to include, and a null TeamId means no team is
/// selected.
/// </summary>
public record GroupDayWorkSummaryQuery(
	DateOnly From,
	DateOnly To,
	Func<Timeline, bool> TimelineFilter,
	GroupByUnit GroupBy,
	IReadOnlySet<DayOfWeek> DaysOfWeek,
	TimeOnlyHoursInterval HoursOfDay,
	int? TeamId
)
{
	/// <summary>
	/// The form most callers use: named by parameter, with no hours-of-day restriction unless given.
	/// </summary>
	public GroupDayWorkSummaryQuery(DateOnly from, DateOnly to, Func<Timeline, bool> timelinePredicate, GroupByUnit groupBy,
		IReadOnlySet<DayOfWeek> daysOfWeek, int? teamId = null, TimeOnlyHoursInterval hoursOfDay = null)
		: this(from, to, timelinePredicate, groupBy, daysOfWeek, hoursOfDay, teamId)
	{
	}
}
