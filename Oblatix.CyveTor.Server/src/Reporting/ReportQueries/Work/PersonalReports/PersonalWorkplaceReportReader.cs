/*
 * Loads one user's daily workplace summaries from the start of the previous range up to the
 * current date and wraps them in a PersonalWorkplaceReport that covers both ranges.
 */
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public class PersonalWorkplaceReportReader
{
    private readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader;

    public PersonalWorkplaceReportReader(DayWorkplaceSummaryReader dayWorkplaceSummaryReader)
    {
        _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
    }

    public async Task<PersonalWorkplaceReport?> GetAsync(
        int userId,
        DateOnly currentDate,
        Interval<DateOnly> currentRange,
        Interval<DateOnly> previousRange,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("PersonalWorkplaceReportReader.GetAsync");

        // The fetch stops at currentDate rather than the end of currentRange, so later days of the
        // current range are not loaded.
        var summaries = await _dayWorkplaceSummaryReader
            .GetAsync(userId, previousRange.Start, currentDate, cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Null means no day in the fetched span had any data.
        return summaries.Length == 0
            ? null
            : new PersonalWorkplaceReport(currentRange, previousRange, summaries);
    }
}
