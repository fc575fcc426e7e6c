/*
 * Builds the attendance report for a date range: each day is classed as a work day, work-free day
 * or weekend, the per-day items are built by AttendanceDetailsItem.CreateFromResult, and a header
 * and legend are then derived from those same items. DayWorkTypeInfoModel resolves a day's type by
 * a fixed priority. The legend counts absences and leave usage only on work-day items.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public record DayWorkTypeInfoModel(DayWorkType Type, string Name)
{
    public static DayWorkTypeInfoModel Create(
        DateOnly date,
        IReadOnlyDictionary<DateOnly, WorkDayWithName>? workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName>? additionalWorkDays,
        bool isWeekend)
    {
        // A null dictionary or a date missing from it gives a null entry, so that day falls
        // through to the weekend flag or the plain work-day case.
        return CreateFromSingleDay(
            workFreeDays?.GetValueOrDefault(date),
            additionalWorkDays?.GetValueOrDefault(date),
            isWeekend);
    }

    public static DayWorkTypeInfoModel CreateFromSingleDay(
        WorkDayWithName? workFreeDay,
        WorkDayWithName? additionalWorkDay,
        bool isWeekend)
    {
        // An additional work day wins over a work-free day, which wins over the weekend flag. For
        // example, a weekend date found in both dictionaries becomes WorkDay with the additional
        // day's name.
        if (additionalWorkDay != null) return new DayWorkTypeInfoModel(DayWorkType.WorkDay, additionalWorkDay.Name);

        if (workFreeDay != null) return new DayWorkTypeInfoModel(DayWorkType.WorkFreeDay, workFreeDay.Name);

        // Weekends and ordinary work days get a null Name because no calendar entry supplies one.
        if (isWeekend) return new DayWorkTypeInfoModel(DayWorkType.Weekend, null);

        return new DayWorkTypeInfoModel(DayWorkType.WorkDay, null);
    }
}

public class AttendanceDetails
{
    public required AttendanceHeader Header { get; set; }
    public required AttendanceDetailsItem[] Items { get; set; }
    public required AttendanceLegend Legend { get; set; }

    public static AttendanceDetails CreateFromResult(
        DateOnly fromDate,
        DateOnly toDate,
        DateOnly today,
        int minActiveTimeInSeconds,
        int attendanceFilter,
        RangeService rangeService,
        LeaveWithUserAndDateTimeModel[] leaves,
        bool isSingleUSer,
        IReadOnlyDictionary<DateOnly, WorkDayWithName>? workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName>? additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        DayStartShift dayStartShift)
    {
        var items = AttendanceDetailsItem.CreateFromResult(
            fromDate,
            toDate,
            today,
            minActiveTimeInSeconds,
            rangeService,
            leaves,
            attendanceFilter,
            isSingleUSer,
            workFreeDays,
            additionalWorkDays,
            groupedDayWorkSummaries,
            dayStartShift);
        
        // The header and legend are computed from the same items array, so they reflect the filter
        // already applied when building the items.
        var legend = CreateAttendanceLegendData(items);
        return new AttendanceDetails
        {
            Header = new AttendanceHeader(items),
            Items = items,
            Legend = legend
        };
    }

    private static AttendanceLegend CreateAttendanceLegendData(AttendanceDetailsItem[] attendanceDetailsViewModelItems)
    {
        var model = new AttendanceLegend();

        // Calculate summary counts from attendanceDetailsViewModelItems
        foreach (var attendanceDetailsViewModelItem in attendanceDetailsViewModelItems)
        {
            // An absent user adds to the count only when the item is a work day, so absences on
            // weekends or work-free days are ignored. Active users, by contrast, are counted on
            // every day type.
            model.AbsentDaysCount +=
                attendanceDetailsViewModelItem.Users?.Count(x => x?.AttendanceStatus == AttendanceStatus.Absent
                                                                 && attendanceDetailsViewModelItem.DayType.Type ==
                                                                 DayWorkType.WorkDay)
                ?? 0;

            model.ActiveDaysCount +=
                attendanceDetailsViewModelItem.Users?.Count(x => x?.AttendanceStatus == AttendanceStatus.Active) ??
                0;

            // Weekends and work-free days are counted once per item, however many users that item
            // holds.
            model.WeekendsCount = attendanceDetailsViewModelItem.DayType.Type == DayWorkType.Weekend
                ? model.WeekendsCount + 1
                : model.WeekendsCount;

            model.WorkFreeDaysCount = attendanceDetailsViewModelItem.DayType.Type == DayWorkType.WorkFreeDay
                ? model.WorkFreeDaysCount + 1
                : model.WorkFreeDaysCount;
        }

        // Group leaves by leave type and count usernames
        var combinedLeaveUsages = attendanceDetailsViewModelItems
            .Where(x => x?.LeaveTypesWithUsers != null && x.DayType?.Type == DayWorkType.WorkDay)
            .SelectMany(x => x.LeaveTypesWithUsers ?? Array.Empty<LeaveTypeWithUsernames>())
            .ToArray();

        // When no work-day item carries leave, Types keeps the default from the AttendanceLegend
        // constructor.
        if (combinedLeaveUsages.Any())
        {
            var types = combinedLeaveUsages
                .GroupBy(x => x.Type);

            model.Types = CreateTypes(types);
        }

        return model;
    }

    private static LeaveByTypeTotalWorkDays[] CreateTypes(IEnumerable<IGrouping<LeaveTypeModel, LeaveTypeWithUsernames>>
        types)
    {
        // Each group's type is taken from its first element. The total is the number of usernames
        // across all entries in the group, so a user listed under the same leave type on three
        // work-day items adds three.
        return types
            .Select(type => new { type, one = type.First() })
            .Select(t => new LeaveByTypeTotalWorkDays(t.one.Type, t.type.Sum(x => x.Usernames.Length)))
            .ToArray();
    }
}

/// <summary>
/// Holds one user's status within a day item. The two limit flags are passed in as given; nothing
/// here computes them.
/// </summary>
public record AttendanceUser(string DisplayName, AttendanceStatus AttendanceStatus, bool IsOverLimit, bool IsUnderLimit)
{
}
