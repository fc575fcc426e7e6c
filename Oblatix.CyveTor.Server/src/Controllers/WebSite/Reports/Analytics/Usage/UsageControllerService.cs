/*
 * Builds usage report view models and a tabular export from per-group daily work summaries.
 * GetUsageViewModelAsync turns the team and user selection into a timeline filter, runs the group
 * day work summary query, and wraps the result in view models. It uses one settings snapshot for
 * work-free days, additional work days and the day start shift. The export method yields a
 * translated header row first. It then calls GetUsageViewModelAsync with details on and leave off,
 * and flattens each group's detail grid items into one row per group and date.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageControllerService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TranslationCache _translationCache;

    public UsageControllerService(
        GlobalAppSettings globalAppSettings,
        TimelineFilterFactory timelineFilterFactory,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        TranslationCache translationCache)
    {
        _globalAppSettings = globalAppSettings;
        _timelineFilterFactory = timelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _translationCache = translationCache;
    }

    /// <summary>
    /// Returns one view model per group only when details are requested and a grouping is set.
    /// Otherwise it returns a single entry, keyed by a group built from null and an empty string,
    /// covering the whole result. For example, GroupByUnit.None with includeDetails true still
    /// gives one combined entry.
    /// </summary>
    public async Task<Dictionary<DayWorkSummaryGroup, UsageViewModel>> GetUsageViewModelAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[]? userIds,
        GroupByUnit groupBy,
        DayOfWeek[]? daysOfWeek,
        TimeOnlyHoursInterval hoursOfDay,
        bool includeDetails,
        bool shouldIncludeLeave,
        CancellationToken cancellationToken)
    {
        // The team and user selection becomes the filter passed into the summary query, and the
        // factory receives the ViewTimelines operation.
        var timelineFilter = await _timelineFilterFactory.CreateAsync(
            Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds),
            cancellationToken: cancellationToken);

        // A null daysOfWeek stays null instead of becoming an empty set. Otherwise the array is
        // turned into a set, which drops repeated days.
        var result = await _groupDayWorkSummaryReport.GetAsync(
            new GroupDayWorkSummaryQuery(
                from,
                to,
                timelineFilter,
                groupBy,
                daysOfWeek?.ToHashSet(),
                hoursOfDay,
                teamId),
            cancellationToken);

        // All settings read below come from this one snapshot, so work-free days, extra work days
        // and the day start shift stay consistent with each other.
        var globalAppSettings = _globalAppSettings.GetSnapshot();
        var workFreeDays = globalAppSettings.GetWorkFreeDays();
        var additionalWorkDays = globalAppSettings.GetAdditionalWorkDays();

        var usageByDays = new Dictionary<DayWorkSummaryGroup, UsageViewModel>();
        if (includeDetails && groupBy != GroupByUnit.None)
        {
            foreach (var (user, values) in result)
            {
                // Each group gets its own view model, built from a one-entry dictionary that holds
                // just that group's dated summaries. Keys come from result, which is itself a
                // dictionary, so Add never meets a duplicate.
                usageByDays.Add(user, UsageViewModel.CreateFromResult(
                    from,
                    to,
                    includeDetails,
                    globalAppSettings.GetDayStartShift(),
                    daysOfWeek,
                    workFreeDays,
                    additionalWorkDays,
                    new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>(1) { { user, values } },
                    shouldIncludeLeave));
            }
        }
        else
        {
            // All groups are passed together, so the single view model aggregates every group's
            // summaries.
            usageByDays.Add(
                new DayWorkSummaryGroup(null, ""),
                UsageViewModel.CreateFromResult(
                    from,
                    to,
                    includeDetails,
                    globalAppSettings.GetDayStartShift(),
                    daysOfWeek,
                    workFreeDays,
                    additionalWorkDays,
                    result,
                    shouldIncludeLeave));
        }

        return usageByDays;
    }

    /// <summary>
    /// Streams export rows, header first, each row holding six cells in the same column order.
    /// </summary>
    public async IAsyncEnumerable<object[]> GetExportTableWithActiveTimeDetailsForUsersAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        GroupByUnit groupBy,
        DayOfWeek[]? daysOfWeek,
        TimeOnlyHoursInterval hoursOfDay,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

        // The header is yielded before any report data is queried, and its column order matches
        // the data rows below.
        yield return
        [
            translation.Mapper["name"],
            translation.Mapper["date"],
            translation.Mapper["usage.active"],
            translation.Mapper["usage.interruptions"],
            translation.Mapper["usage.away"],
            translation.Mapper["usage.percentAway"]
        ];

        Dictionary<DayWorkSummaryGroup, UsageViewModel> usageBySummary;

        // With a team, the call must return exactly one entry, because Single throws on zero or
        // several.
        if (teamId.HasValue)
        {
            usageBySummary = new Dictionary<DayWorkSummaryGroup, UsageViewModel>();

            var (key, value) = (await GetUsageViewModelAsync(
                from,
                to,
                teamId,
                userIds,
                groupBy,
                daysOfWeek,
                hoursOfDay,
                includeDetails: true,
                shouldIncludeLeave: false,
                cancellationToken)).Single();

            usageBySummary.Add(key, value);
        }
        else
        {
            // Without a team, every group's entry is kept and becomes its own set of export rows.
            usageBySummary = await GetUsageViewModelAsync(
                from,
                to,
                teamId: default,
                userIds,
                groupBy,
                daysOfWeek,
                hoursOfDay,
                includeDetails: true,
                shouldIncludeLeave: false,
                cancellationToken);
        }

        // Format values are read once and reused for every row.
        var timeSpanFormat = globalAppSettings.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = globalAppSettings.GetDisplayDecimalSeparator();

        // Pairs each group key with each of its grid items. A group whose grid data or item list
        // is null contributes no rows.
        foreach (var row in usageBySummary.SelectMany(
                     d => d.Value.UsageDetailsGridData?.Items ?? [],
                     (d, n) => new
                     {
                         d.Key,
                         Item = n
                     }))
        {
            var usage = row.Item;

            // Null interruptions or percentage give empty cells. The percentage is rounded to a
            // whole number with the default midpoint rounding to even, so 12.5 becomes "12%" and
            // 12.6 becomes "13%".
            yield return
            [
                row.Key.Name,
                ServerExportHelper.GetDateString(
                    usage.Date,
                    globalAppSettings.GetExportDateTimeFormat(),
                    globalAppSettings.GetDisplayDateFormat()),
                ServerExportHelper.GetTimespanString(
                    usage.Active,
                    timeSpanFormat,
                    decimalSeparator),
                usage.Interruptions?.ToString() ?? string.Empty,
                ServerExportHelper.GetTimespanString(
                    usage.Away,
                    timeSpanFormat,
                    decimalSeparator),
                (usage.PercentAway.HasValue ? $"{double.Round(usage.PercentAway.Value)}%" : string.Empty)
            ];
        }
    }
}
