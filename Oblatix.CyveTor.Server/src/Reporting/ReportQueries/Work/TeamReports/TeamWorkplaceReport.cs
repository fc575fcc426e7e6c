/*
 * Works out how a team's active time splits between office and remote work, for a current and a
 * previous date range. The constructor stores one shared array of day summaries. GetComparison
 * runs the same calculation on that array once for each range. For each range it keeps the days
 * inside the range, sums office and remote active time, and turns each sum into a whole-number
 * percentage of their total. A null array or a zero total gives a period with no workplace split.
 */
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Workplaces;
using Oblatix.CyveTor.Server.Workplaces;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

public class TeamWorkplaceReport
{
    private readonly Interval<DateOnly> _currentPeriod;
    private readonly Interval<DateOnly> _previousPeriod;
    private readonly DayWorkplaceSummary[]? _dayWorkplaceSummaries;

    public TeamWorkplaceReport(Interval<DateOnly> currentPeriod, Interval<DateOnly> previousPeriod,
        DayWorkplaceSummary[]? dayWorkplaceSummaries)
    {
        _currentPeriod = currentPeriod;
        _previousPeriod = previousPeriod;
        _dayWorkplaceSummaries = dayWorkplaceSummaries;
    }

    public TeamDashboardWorkplacePeriodicalComparison GetComparison()
    {
        var currentPeriod = GetComparisonPeriod(_currentPeriod);
        var previousPeriod = GetComparisonPeriod(_previousPeriod);

        return new TeamDashboardWorkplacePeriodicalComparison(currentPeriod, previousPeriod);
    }

    private TeamDashboardWorkplacePeriodicalComparisonPeriod? GetComparisonPeriod(Interval<DateOnly> period)
    {
        // Both bounds are inclusive, so a day on period.Start or period.End counts toward this
        // period.
        var summaries = _dayWorkplaceSummaries?
            .Where(w => w.Date >= period.Start && w.Date <= period.End)
            .ToArray();
        var officeTime = summaries?.Sum(w => w.Office?.ActiveTime) ?? TimeSpanSeconds.Zero;
        var teleworkingTime = summaries?.Sum(w => w.Remote?.ActiveTime) ?? TimeSpanSeconds.Zero;
        var total = officeTime + teleworkingTime;

        // The zero check prevents a division by zero. For example, office 3600 s and remote 1200 s
        // give a total of 4800, so the split is 75 and 25. Each share is rounded on its own, so
        // the two may not add up to 100.
        TeamReportPeriodWorkplace? teamReportPeriodWorkplace = total == TimeSpanSeconds.Zero
            ? null
            : new TeamReportPeriodWorkplace(
                Convert.ToInt32((long)officeTime * 100M / (int)total),
                Convert.ToInt32((long)teleworkingTime * 100M / (int)total));

        return new TeamDashboardWorkplacePeriodicalComparisonPeriod(teamReportPeriodWorkplace);
    }
}
