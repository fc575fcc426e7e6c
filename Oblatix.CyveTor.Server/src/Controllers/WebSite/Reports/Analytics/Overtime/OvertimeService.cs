/*
 * Builds overtime reports for a date range, optional team and user list. A private helper computes
 * the effective end date, builds a timeline filter for the ViewTimelines operation, runs the
 * grouped day-work-summary query and creates a range service, and every public method starts from
 * that shared result. One method shapes it into a single Overtime, another into per-group
 * OvertimeDetails, and the export method streams a translated header row followed by one formatted
 * row per detail.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
 
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
 
public class OvertimeService
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
 
    public OvertimeService(TimelineFilterFactory timelineFilterFactory, GroupDayWorkSummaryReport groupDayWorkSummaryReport, RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings, TranslationCache translationCache)
    {
        _timelineFilterFactory = timelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
    }
 
    public async Task<Overtime> GetOvertimeAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        var overtimeResult = await GetOvertimeResultAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);
        // The end date computed by the helper is not passed here; only the range service, today,
        // the grouped summaries and the today-first flag reach Overtime.
        return Overtime.CreateFromResult(overtimeResult.RangeService, today, overtimeResult.GroupedDayWorkSummaries, overtimeResult.IsTodayFirstInRange);
    }
 
    public async Task<Dictionary<DayWorkSummaryGroup, OvertimeDetails[]>> GetOvertimeDetailsAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds,
        GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, bool includeLeaveType, CancellationToken cancellationToken)
    {
        var overtimeResult = await GetOvertimeResultAsync(from, to, teamId, userIds,
            groupBy, daysOfWeek, today, cancellationToken);
 
        var result = new Dictionary<DayWorkSummaryGroup, OvertimeDetails[]>();
 
        // One settings snapshot is taken before the loop, so every group is computed with the same
        // work-free and additional work days.
        var settings = _globalAppSettings.GetSnapshot();
        foreach (var (g, summaries) in overtimeResult.GroupedDayWorkSummaries)
        {
            // Each group gets a one-entry dictionary holding only its own summaries, so one
            // group's details never include another's. The range starts at the requested from but
            // ends at the helper's computed ToDate, not at the requested to.
            result.Add(g, OvertimeDetails.CreateFromResult(overtimeResult.RangeService, daysOfWeek, settings.GetWorkFreeDays(), settings.GetAdditionalWorkDays(),
                new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> {{g, summaries}}, from, overtimeResult.ToDate, today, overtimeResult.IsTodayFirstInRange, includeLeaveType));
        }
 
        return result;
    }
 
    public async IAsyncEnumerable<object[]> GetExportTableWithOvertimeDetailsForUsersAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        // The header row is yielded before any report data is queried, so a consumer receives it
        // first, in the same column order as the data rows below.
        yield return
        [
            translation.Mapper["name"],
            translation.Mapper["date"],
            translation.Mapper["startTime"],
            translation.Mapper["endTime"],
            translation.Mapper["administration.worktime.title"],
            translation.Mapper["overtime.title"]
        ];
        var result = new Dictionary<DayWorkSummaryGroup, OvertimeDetails[]>();
        // With a team, exactly one group is expected: Single throws if the query returns no groups
        // or more than one.
        if (teamId is not null)
        {
            var d = (await GetOvertimeDetailsAsync(from, to, teamId, userIds,
                groupBy, daysOfWeek, today, false, cancellationToken)).Single();
            result.Add(d.Key, d.Value);
        }
        else
        {
            // In this branch teamId is already null, so passing default is the same as passing it
            // through.
            result = await GetOvertimeDetailsAsync(from, to, default, userIds,
                groupBy, daysOfWeek, today, false, cancellationToken);
        }
        // These three formats are read once; the date formats are read again for every row inside
        // the loop.
        var timeOfDayFormat = settings.GetDisplayHourFormat();
        var timeSpanFormat = settings.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = settings.GetDisplayDecimalSeparator();
 
        // Flattens the dictionary into (group, detail) pairs, group by group, keeping each group's
        // array order, so each detail becomes one row labelled with its group's name.
        foreach (var (g, item) in result.SelectMany(d => d.Value, (d, n) => (d.Key, n)))
        {
            yield return [
                g.Name,
                ServerExportHelper.GetDateString(item.Date, settings.GetExportDateTimeFormat(), settings.GetDisplayDateFormat()),
                ServerExportHelper.GetTimeOfDayString(item.StartTime, timeOfDayFormat),
                ServerExportHelper.GetTimeOfDayString(item.EndTime, timeOfDayFormat),
                ServerExportHelper.GetTimespanString(item.WorkTime, timeSpanFormat, decimalSeparator),
                ServerExportHelper.GetTimespanString(item.Overtime, timeSpanFormat, decimalSeparator)
            ];
        }
    }
 
    private async Task<OvertimeResult> GetOvertimeResultAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        // The query below uses this computed toDate instead of the requested to, and the flag
        // travels with the result for the callers.
        var (toDate, isTodayFirstDayInRange) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(from, to, today);
        var timelineFilter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines, TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds), cancellationToken: cancellationToken);
        // A null daysOfWeek becomes a null set; duplicate days collapse into one entry.
        var q = new GroupDayWorkSummaryQuery(from, toDate, timelineFilter, groupBy, daysOfWeek?.ToHashSet(), teamId: teamId);
        var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(q, cancellationToken);
        // A new range service is created on each call and returned with the summaries.
        var rangeService = _rangeServiceProvider.Create();
        return new(rangeService, toDate, isTodayFirstDayInRange, groupedDayWorkSummaries);
    }
}
