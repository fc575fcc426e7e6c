/*
 * Defines the records of a personal work report and works out, for a current and a previous date
 * range, what share of active time was spent in the office versus remotely.
 * PersonalWorkplaceReport keeps the day summaries it is given, and GetComparisonData runs the same
 * per-range calculation on both ranges and pairs the results.
 */
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportWorkHistoryPeriod(PersonalReportWorkHistoryPeriodEnum PersonalDashboardWorkHistoryPeriod,
                                                    DateOnly From,
                                                    DateOnly To,
                                                    TimeSpanSeconds WorkTime,
                                                    TimeSpanSeconds ExpectedWorkTime,
                                                    TimeSpanSeconds Overtime,
                                                    bool? IsOk);

public record PersonalReportWorkplace(int OfficePct,
                                                    int RemotePct);


public record PersonalReportWorkStatusSingle(int AtWorkDays,
                                                    int OnLeaveDays,
                                                    int MissingDataDays);

public record PersonalReportWorkTimeViolations(
                                                    TimeSpanSeconds ActualWorkTime,
                                                    TimeSpanSeconds ExpectedWorkTime,
                                                    TimeSpanSeconds Difference);

public class PersonalWorkplaceReport(Interval<DateOnly> currentRange,
    Interval<DateOnly> previousRange,
    DayWorkplaceSummary[] dayWorkplaceSummaries)
{

    /// <summary>
    /// Both ranges filter the same summary array, so a day inside both ranges counts in both
    /// results.
    /// </summary>
    public PersonalWorkplaceReportComparison GetComparisonData()
    {
        var currentComparisonRange = GetComparisonDataForRange(currentRange);
        var previousComparisonRange = GetComparisonDataForRange(previousRange);

        return new PersonalWorkplaceReportComparison(
            CurrentComparisonRange: currentComparisonRange,
            PreviousComparisonRange: previousComparisonRange);
    }

    private PersonalWorkplaceReportComparisonRange GetComparisonDataForRange(Interval<DateOnly> range)
    {
        // Both ends of the range are inclusive.
        var data = dayWorkplaceSummaries
            .Where(d => d.Date >= range.Start && d.Date <= range.End)
            .ToArray();

        var officeTime = data.Sum(w => w.Office?.ActiveTime);
        var remoteTime = data.Sum(w => w.Remote?.ActiveTime);

        var totalTime = officeTime + remoteTime;

        // With no active time at all, the result is null and no division by zero happens. For
        // example, 3600 office seconds and 1200 remote seconds give a total of 4800, so the split
        // is 75 and 25. Convert.ToInt32 rounds the decimal quotient to the nearest integer, with
        // ties going to even.
        var workplace = totalTime == TimeSpanSeconds.Zero
            ? null
            : new PersonalReportWorkplace(
                Convert.ToInt32((decimal)(long)officeTime * 100 / (int)(long)totalTime),
                Convert.ToInt32((decimal)(long)remoteTime * 100 / (int)(long)totalTime));

        return new PersonalWorkplaceReportComparisonRange(
            Workplace: workplace
        );
    }
}

/// <summary>
/// A null Workplace means the range had no office or remote active time.
/// </summary>
public record PersonalWorkplaceReportComparisonRange(PersonalReportWorkplace? Workplace);

public record PersonalWorkplaceReportComparison(PersonalWorkplaceReportComparisonRange CurrentComparisonRange, PersonalWorkplaceReportComparisonRange PreviousComparisonRange);
