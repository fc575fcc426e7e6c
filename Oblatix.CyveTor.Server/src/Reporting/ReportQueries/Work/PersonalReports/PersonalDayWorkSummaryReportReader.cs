/*
 * Builds a personal day work summary report for one user. It queries day work summaries grouped by
 * user over a given date range and filtered to that user. It then loads the user's report settings
 * and a translation. These go, with the current date and the current and previous ranges, to the
 * report constructor. When the query returns null, the method returns null and skips the settings
 * and translation loads.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public class PersonalDayWorkSummaryReportReader
{
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly PersonalReportSettingsReader _personalReportSettingsReader;
    private readonly TranslationCache _translationCache;

    public PersonalDayWorkSummaryReportReader(DayWorkSummaryReader dayWorkSummaryReader, PersonalReportSettingsReader personalReportSettingsReader, TranslationCache translationCache)
    {
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _personalReportSettingsReader = personalReportSettingsReader;
        _translationCache = translationCache;
    }

    public async Task<PersonalDayWorkSummaryReport?> GetAsync(
        int userId,
        DateOnly currentDate,
        Interval<DateOnly> currentRange,
        Interval<DateOnly> previousRange,
        Interval<DateOnly> dayWorkSummaryRange,
        CancellationToken cancellationToken = default)
    {
        // The profiling scope is disposed when the method returns, so it covers all three awaits.
        using var _ = Profiler.Task("PersonalDayWorkSummaryReportReader.GetAsync");

        var query = DayWorkSummaryQuery
            .GroupByUser(dayWorkSummaryRange.Start, dayWorkSummaryRange.End)
            with
            {
                // Narrows the grouped query to rows owned by the requested user.
                Filter = t => t.OwnerId == userId
            };

        var dayWorkSummaries = await _dayWorkSummaryReader
            .GetSingleOrNullAsync(query, cancellationToken)
            .ConfigureAwait(false);
        if (dayWorkSummaries is null)
            return null;

        var userWorTimeSettings = await _personalReportSettingsReader
            .GetAsync(userId, cancellationToken)
            .ConfigureAwait(false);

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // Only dayWorkSummaryRange drives the query; currentRange and previousRange pass through
        // unchanged to the report.
        return new PersonalDayWorkSummaryReport(
            currentDate,
            currentRange,
            previousRange,
            dayWorkSummaries,
            translation,
            userWorTimeSettings);
    }
}
