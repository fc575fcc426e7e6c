/*
 * Carries a range service, end date, first-day-in-range flag and per-group, per-date work
 * summaries, the kinds of values CreateFromResult takes.
 */
using System.Collections.Frozen;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public record OvertimeResult(
    RangeService RangeService, 
    DateOnly ToDate,
    bool IsTodayFirstInRange,
    Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> GroupedDayWorkSummaries);
