/*
 * Builds attendance-and-leave summaries for a date range and streams them as export rows.
 * GetAttendanceAndLeaveDetailsAsync reads one settings snapshot, fetches leaves when needed,
 * builds a timeline filter and runs the group day work summary report. It passes the report to
 * AttendanceDetails.CreateFromResult, once per group when exporting or once for everything
 * otherwise. The export method calls it in exporting mode, yields a translated header row and then
 * one row per item, and GetStatus picks each row's status text.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Settings;
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceService
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LeaveControllerService _leaveControllerService;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TranslationCache _translationCache;

    public AttendanceService(RangeServiceProvider rangeServiceProvider,
        GlobalAppSettings globalAppSettings,
        LeaveControllerService leaveControllerService,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        TimelineFilterFactory timelineFilterFactory,
        TranslationCache translationCache)
    {
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _leaveControllerService = leaveControllerService;
        _timelineFilterFactory = timelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _translationCache = translationCache;
    }

    public async Task<Dictionary<DayWorkSummaryGroup, AttendanceDetails>> GetAttendanceAndLeaveDetailsAsync(DateOnly from,
        DateOnly to, int? teamId, string[] userIds,
        GroupByUnit groupBy, DayOfWeek[] daysOfWeek,
        TimeOnlyHoursInterval hoursOfDay, string attendanceFilter,
        bool singleUserDetails, DateOnly today, bool exporting,
        int currentUserId, CancellationToken cancellationToken)
    {
        // Every setting used below comes from this one snapshot, so the values in one call stay
        // consistent with each other.
        var snapshot = _globalAppSettings.GetSnapshot();
        // The full expected work time, minutes included, is converted to seconds;
        // for example 8 hours gives 28800 seconds.
        var expectedUserWorkSeconds = Convert.ToInt32(TimeSpan.FromHours(snapshot.GetWorkTimeExpectedWorkHours().Hours).TotalSeconds);
        var rangeService = _rangeServiceProvider.Create();
        // The parse result is ignored, so a null or non-numeric filter leaves
        // attendanceFilterValue at 0.
        int.TryParse(attendanceFilter, out int attendanceFilterValue);

        var leaves = Array.Empty<Leave.Models.LeaveWithUserAndDateTimeModel>();
        // This works out to groupBy not being User, or singleUserDetails being true. Only User
        // grouping without single-user details skips the lookup and keeps the empty leave array.
        if (groupBy is not GroupByUnit.User && !singleUserDetails || singleUserDetails)
        {
            leaves = await _leaveControllerService.GetForUsersAsync(teamId, userIds, currentUserId, groupBy,
                cancellationToken).ConfigureAwait(false);
        }

        // The filter is limited to the given team and users and is checked against the
        // ViewTimelines operation.
        var timelineFilter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines, TimelineFilterUiFactory.CreateTimelineFilters(teamId, userIds), false, cancellationToken);

        // The report ends at today when from is earlier than today, and at to otherwise. For
        // example, from day 2, to day 10 and today day 5 give a query for days 2 to 5. A null
        // daysOfWeek is passed on as null.
        var result = await _groupDayWorkSummaryReport.GetAsync(new GroupDayWorkSummaryQuery(from, from < today ? today : to, timelineFilter, groupBy, daysOfWeek?.ToHashSet(), hoursOfDay, teamId),
            cancellationToken);
        
        // With Group grouping and a team, only the group whose id string equals the team id is
        // kept.
        if (teamId.HasValue && groupBy == GroupByUnit.Group)
        {
            result = result.Where(g => g.Key.GroupId == teamId.Value.ToString())
                .ToDictionary(g=>g.Key, g=>g.Value);
        }

        var details = new Dictionary<DayWorkSummaryGroup, AttendanceDetails>();

        var additionalWorkDays = snapshot.GetAdditionalWorkDays();
        
        // When exporting, each group gets its own AttendanceDetails, built from a one-entry
        // dictionary with the single-user flag forced to true. Otherwise all groups are merged
        // under one key with a null id and an empty name, using the caller's flag.
        if (exporting)
        {
            foreach (var (key, value) in result)
            {
                details.Add(key,
                    AttendanceDetails.CreateFromResult(from, to, today, expectedUserWorkSeconds, attendanceFilterValue, rangeService, leaves, true, snapshot.GetWorkFreeDays(), additionalWorkDays, new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>{{key, value}}, snapshot.GetDayStartShift()));
            }
        }
        else
        {
            details.Add(new DayWorkSummaryGroup(null, ""),
                AttendanceDetails.CreateFromResult(from, to, today, expectedUserWorkSeconds, attendanceFilterValue,
                    rangeService, leaves, singleUserDetails, snapshot.GetWorkFreeDays(), additionalWorkDays, result, snapshot.GetDayStartShift()));
        }

        return details;
    }

    /// <summary>
    /// The header row is yielded before any data is loaded. EnumeratorCancellation lets a token
    /// given through WithCancellation reach this method.
    /// </summary>
    public async IAsyncEnumerable<object[]> GetExportTableWithOvertimeDetailsForUsersAsync(DateOnly from, DateOnly to,
        int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, TimeOnlyHoursInterval hoursOfDay,
        string attendanceFilter, DateOnly today,
        int currentUserId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        // The header columns must stay in the same order as the values of each row yielded below.
        yield return new object[] { translation.Mapper["name"], translation.Mapper["date"], translation.Mapper["status"]};

        Dictionary<DayWorkSummaryGroup, AttendanceDetails> data;
        // Both branches call in exporting mode, so keys are per group. With a team, the groups are
        // copied into a new dictionary, and their keys are already unique.
        if (teamId.HasValue)
        {
            data = new Dictionary<DayWorkSummaryGroup, AttendanceDetails>();

            // Every group that comes back for the team is added to the export data.
            var groups = await GetAttendanceAndLeaveDetailsAsync(from, to, teamId, userIds, groupBy,daysOfWeek, hoursOfDay, attendanceFilter, false, today,
                true, currentUserId, cancellationToken);
            foreach (var (key, value) in groups)
            {
                data.Add(key, value);
            }
        }
        else
        {
            data = await GetAttendanceAndLeaveDetailsAsync(from, to, null, userIds, groupBy, daysOfWeek, hoursOfDay, attendanceFilter, false, today,
                true, currentUserId, cancellationToken);
        }

        // Each group's items are flattened into rows, and each row is paired with its group key so
        // it carries the group name.
        foreach (var item in data.SelectMany(d => d.Value.Items, (d, n) => new { d.Key, Item = n }))
        {
            yield return new object[]
            {
                item.Key.Name, ServerExportHelper.GetDateString(item.Item.Date.ToDateTime(TimeOnly.MinValue), snapshot.GetExportDateTimeFormat(), snapshot.GetDisplayDateFormat()), GetStatus(item.Item, translation)
            };
        }
    }

    /// <summary>
    /// Leave comes first: any non-null leave list gives the first leave type's name. Otherwise a
    /// status is shown only when Users holds exactly one non-null entry, because the list pattern
    /// needs that length. All other cases return "-".
    /// </summary>
    static string GetStatus(AttendanceDetailsItem item, ITranslation translation)
    {
        if (item.LeaveTypesWithUsers != null)
        {
            return item.LeaveTypesWithUsers[0].Type.Name;
        }

        if (item.Users is [not null])
        {
            return translation.Translate("attendance.attendanceStatus." + item.Users[0].AttendanceStatus.ToString().ToCamelCase());
        }
                
        return "-";
    }
}
