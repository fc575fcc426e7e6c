/*
 * Turns a user's leaves into chart data for a date range. Each leave is expanded into per-date
 * entries, and these entries are grouped twice. Grouping by date builds one chart item per day
 * listing the leave types on it. Grouping by leave type builds legend entries with day counts
 * split by kind of day. Work-free and additional work days are passed through so that each entry
 * carries its day type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public static class GetPersonalLeaveChartResponseFactory
{
    public static GetPersonalLeaveChartResponse Create(
        LeaveWithUserAndDateTimeModel[] leaves,
        RangeService rangeService,
        DateOnly fromDate,
        DateOnly toDate,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
    {
        // SelectMany flattens every leave's dated entries into one array, which both groupings
        // below then enumerate.
        var leavesByDate = leaves.SelectMany(x => LeavesByDate.CreateFromResult(x, rangeService, fromDate, toDate, workFreeDays, additionalWorkDays)).ToArray();

        var groupLeavesByDate = leavesByDate.GroupBy(x => x.Date).ToArray();
        var groupLeavesByType = leavesByDate.GroupBy(x => x.Type).ToArray();
        var items = new List<LeaveChartModelItem>();

        foreach (var dateGroup in groupLeavesByDate)
        {
            // The day's date, day type and approval status come only from the first entry in the
            // group. When several leaves share a date, only the first one's approval status is
            // shown.
            var firstInDay = dateGroup.First();

            items.Add(
                new LeaveChartModelItem(
                    firstInDay.Date,
                    new DayWorkTypeInfoViewModel(firstInDay.DayType.Type.ToDayWorkTypeModel(), firstInDay.DayType.Name),
                    GetLeaveTypesWithUsers(dateGroup.GroupBy(x => x.Type.Name)),
                    firstInDay.LeaveApproved.HasValue ? firstInDay.LeaveApproved.ToLeaveApprovalStatusModel() : null
                )
            );
        }

        // Each legend entry counts all entries of the type, then those on work days, work-free
        // days and weekends. For example, three entries, two on work days and one on a weekend,
        // give 3, 2, 0, 1. An entry with any other day type is counted only in the total.
        var leaveTypeLegends = groupLeavesByType.Select(type => new LeaveChartHeaderItem(
            new LeaveChartLeaveTypeModel(type.Key.Id, type.Key.Name, type.Key.Color, type.Key.SpecialType, type.Key.IsEditable),
            type.Count(),
            type.Count(x => x.DayType.Type == DayWorkType.WorkDay),
            type.Count(x => x.DayType.Type == DayWorkType.WorkFreeDay),
            type.Count(x => x.DayType.Type == DayWorkType.Weekend))
        ).ToArray();

        return new GetPersonalLeaveChartResponse(leaveTypeLegends, items.ToArray());
    }

    /// <summary>
    /// Builds one element per leave-type name within a single day. The fraction type and leave id
    /// come from the group's first entry.
    /// </summary>
    private static PersonalLeaveChartLeaveTypeWithUsernames[] GetLeaveTypesWithUsers(IEnumerable<IGrouping<string, LeavesByDate>> types)
    {
        var res = new List<PersonalLeaveChartLeaveTypeWithUsernames>();
        foreach (var type in types)
        {
            var one = type.First();

            // Display names are kept only for entries whose type color matches the first entry's
            // color, so entries with the same name but another color are left out.
            res.Add(new PersonalLeaveChartLeaveTypeWithUsernames(
                new LeaveChartLeaveTypeModel(one.Type.Id, one.Type.Name, one.Type.Color, one.Type.SpecialType, one.Type.IsEditable),
                one.DayFractionType.ToDayFractionTypeModel(),
                type.Where(x => x.Type.Color == one.Type.Color).Select(x => x.DisplayName).ToArray(),
                one.LeaveId
            ));
        }

        return res.ToArray();
    }
}
