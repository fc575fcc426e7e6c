/*
 * Builds a start and end of day report from group day work summaries, as a summary, as details per
 * group, and as streamed export rows. Each public method takes its own global settings snapshot
 * and reads required presence, expected work hours and the day start shift from it. It builds a
 * ViewTimelines timeline filter from the team and user selection and runs a
 * GroupDayWorkSummaryQuery over the date range. GetAsync hands the whole result to StartEndReport,
 * GetDetailsAsync builds a StartEndDetails for each group, and the export method formats the items
 * from GetDetailsAsync. Calls share nothing beyond the injected services.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using static Oblatix.CyveTor.Server.Controllers.WebSite.Shared.CustomWorkTimeSettingsHelper;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndService
{
    private readonly AnalyticsService _analyticsService;
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TranslationCache _translationCache;

    public StartEndService(
        AnalyticsService analyticsService,
        RangeServiceProvider rangeServiceProvider,
        GlobalAppSettings globalAppSettings,
        TimelineFilterFactory timelineFilterFactory,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        TranslationCache translationCache)
    {
        _analyticsService = analyticsService;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _timelineFilterFactory = timelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _translationCache = translationCache;
    }

    /// <summary>
    /// Returns the summary for all groups at once. The groupBy value reaches the report only as its
    /// integer value.
    /// </summary>
    public async Task<StartEndReport> GetAsync(DateOnly from, DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[]? daysOfWeek, CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = settingsSnapshot.GetDayStartShift();
        var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
        // The per-user presence and work hour maps come from the statically imported custom work
        // time helper and are read from the same snapshot as the global values.
        var expectedPresenceByUser = GetExpectedPresenceByUser(settingsSnapshot);
        var expectedWorkHoursByUser = GetExpectedWorkHoursByUser(settingsSnapshot);

        // The filter is built for the ViewTimelines operation, so the query is limited to
        // timelines the factory allows for that operation within the chosen team and users.
        var timelineFilter = await _timelineFilterFactory.CreateAsync(
            Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds),
            cancellationToken: cancellationToken);

        // The weekday array is turned into a set, so duplicate days collapse. A null array stays
        // null and is not replaced by an empty set.
        var query = new GroupDayWorkSummaryQuery(from, to, timelineFilter, groupBy,
            daysOfWeek:
            daysOfWeek == null
                ? null
                : daysOfWeek.ToHashSet(), teamId: teamId);

        var result =
            await _groupDayWorkSummaryReport.GetAsync(
                query,
                cancellationToken);

        // When required presence is disabled, both its start and end go in as null. When expected
        // work hours are disabled, null goes in instead of a number of seconds.
        return StartEndReport.CreateFromResult(
            dayStartShift,
            new RequiredPresence(requiredPresenceEnabled ? workTimeRequiredPresence.StartTimeOfDay : null, requiredPresenceEnabled ? workTimeRequiredPresence.EndTimeOfDay : null),
            !expectedWorkHours.Enabled
                ? null
                : expectedWorkHours.Hours.ExpectedWorkHoursToSeconds(),
            (int)groupBy,
            expectedPresenceByUser,
            expectedWorkHoursByUser,
            result);
    }

    /// <summary>
    /// Returns one StartEndDetails for each group in the report. Each one also gets the owners of
    /// the analytics base query's timelines, the work-free and additional work days, and a range
    /// service.
    /// </summary>
    public async Task<Dictionary<DayWorkSummaryGroup, StartEndDetails>> GetDetailsAsync(
        DateOnly from,
        DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[]? daysOfWeek, bool shouldIncludeLeave, CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();

        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        var dayStartShift = settingsSnapshot.GetDayStartShift();
        var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
        // The base report query is used only to find which users own timelines for the active time
        // group types in the chosen team and users.
        var reportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
        var baseReportQuery =
            await _analyticsService.CreateReportQueryAsync(
                reportGroupTypes,
                teamId,
                userIds,
                cancellationToken);
        // Distinct keeps each owner once, even when that user owns several timelines.
        var timelineUserIds =
            baseReportQuery.Timelines
                .Select(x => x.Owner.UserId)
                .Distinct()
                .ToArray();
        // One range service is created per call and shared by every group's details.
        var rangeService = _rangeServiceProvider.Create();
        var expectedPresenceByUser = GetExpectedPresenceByUser(settingsSnapshot);
        var expectedWorkHoursByUser = GetExpectedWorkHoursByUser(settingsSnapshot);
        var workFreeDays = settingsSnapshot.GetWorkFreeDays();
        var additionalWorkDays = settingsSnapshot.GetAdditionalWorkDays();
        var details = new Dictionary<DayWorkSummaryGroup, StartEndDetails>();

        var timelineFilter = await _timelineFilterFactory.CreateAsync(
            Operation.ViewTimelines,
            TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds),
            cancellationToken: cancellationToken);

        var query = new GroupDayWorkSummaryQuery(from, to, timelineFilter, groupBy,
            daysOfWeek:
            daysOfWeek == null
                ? null
                : daysOfWeek.ToHashSet(), teamId: teamId);
        var report =
            await _groupDayWorkSummaryReport.GetAsync(
                query,
                cancellationToken);

        // Each group is passed in a dictionary of its own, so each StartEndDetails sees only that
        // group's days. The shared settings values are the same for every group. Dictionary.Add
        // throws if the same group key comes twice.
        foreach (var (group, items) in report)
        {
            details.Add(
                group,
                StartEndDetails.CreateFromResult(
                    from,
                    to,
                    dayStartShift,
                    !expectedWorkHours.Enabled
                        ? null
                        : expectedWorkHours.Hours.ExpectedWorkHoursToSeconds(),
                    daysOfWeek,
                    new RequiredPresence(requiredPresenceEnabled ? workTimeRequiredPresence.StartTimeOfDay : null, requiredPresenceEnabled ? workTimeRequiredPresence.EndTimeOfDay : null),
                    rangeService,
                    timelineUserIds,
                    expectedPresenceByUser,
                    expectedWorkHoursByUser,
                    workFreeDays,
                    additionalWorkDays,
                    new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>
                    {
                        { group, items }
                    },
                    shouldIncludeLeave));
        }

        return details;
    }

    /// <summary>
    /// Streams export rows. The first element is the translated header row.
    /// </summary>
    public async IAsyncEnumerable<object[]> GetExportTableWithDetailsForUsersAsync(
        DateOnly from,
        DateOnly to, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[]? daysOfWeek, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var gsSnapshot = _globalAppSettings.GetSnapshot();

        // The header has seven columns, in the same order as the data rows yielded below. It is
        // yielded before any report work starts.
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        yield return
        [
            translation.Mapper["name"],
            translation.Mapper["date"],
            translation.Mapper["startTime"],
            translation.Mapper["endTime"],
            translation.Mapper["usage.active"],
            translation.Mapper["usage.away"],
            translation.Mapper["administration.worktime.title"],
        ];

        // Leave is always excluded from the export, because false is passed as shouldIncludeLeave
        // in both branches.
        var allDetails = new Dictionary<DayWorkSummaryGroup, StartEndDetails>();
        // With a team, the details are expected to hold exactly one group. Single throws if there
        // are none or more than one. Without a team, every group is exported.
        if (teamId.HasValue)
        {
            var single = (await GetDetailsAsync(
                from,
                to,
                teamId,
                userIds,
                groupBy,
                daysOfWeek,
                false,
                cancellationToken)).Single();
            allDetails.Add(single.Key, single.Value);
        }
        else
            allDetails = await GetDetailsAsync(
                from,
                to,
                null,
                userIds,
                groupBy,
                daysOfWeek,
                false,
                cancellationToken);

        // Display formats are read once, from this method's snapshot, and used for every row.
        var timeFormat = gsSnapshot.GetDisplayHourFormat();
        var displayStatisticsTimeSpanFormat = gsSnapshot.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = gsSnapshot.GetDisplayDecimalSeparator();

        // Flattens the groups into pairs of a group key and an item. A group whose Items is null
        // yields no rows.
        var items = allDetails.SelectMany(d => d.Value.Items ?? Array.Empty<StartEndDetailsItem>(), (d, n) => (d.Key, Item: n));

        // Start and end times are wrapped into 0 to 86399 seconds with ((t % 86400) + 86400) %
        // 86400. For example, -3600 becomes 82800, shown as 23:00, and 90000 becomes 3600, shown
        // as 01:00. The away column is Duration minus AverageActiveTime, so 30000 minus 25200
        // gives 4800; it is null if either value is null. The last column is Duration itself.
        foreach (var x in items)
            yield return
            [
                x.Key.Name,
                ServerExportHelper.GetDateString(x.Item.Date, gsSnapshot.GetExportDateTimeFormat(), gsSnapshot.GetDisplayDateFormat()),
                ServerExportHelper.GetTimeOfDayString((x.Item.StartTime % TimeOnlySeconds.SecondsPerDay + TimeOnlySeconds.SecondsPerDay) % TimeOnlySeconds.SecondsPerDay, timeFormat),
                ServerExportHelper.GetTimeOfDayString((x.Item.EndTime % TimeOnlySeconds.SecondsPerDay + TimeOnlySeconds.SecondsPerDay) % TimeOnlySeconds.SecondsPerDay, timeFormat),
                ServerExportHelper.GetTimespanString(x.Item.AverageActiveTime, displayStatisticsTimeSpanFormat, decimalSeparator),
                ServerExportHelper.GetTimespanString(x.Item.Duration is null || x.Item.AverageActiveTime is null ? null : x.Item.Duration.Value - x.Item.AverageActiveTime.Value, displayStatisticsTimeSpanFormat, decimalSeparator),
                ServerExportHelper.GetTimespanString(x.Item.Duration, displayStatisticsTimeSpanFormat, decimalSeparator),
            ];
    }
}
