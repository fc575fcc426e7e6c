/*
 * Builds category report data by turning a category name into groups of typed keys, running one
 * report query per group type and merging the results. Each public Categories method loads the
 * category's groups, splits them by GroupType and calls the matching per-type method:
 * GetByGroupsAsync, GetByTimeAsync or GetHoursAsync. It then merges the results as summed hours
 * per user id, summed hours per date, or hour arrays summed by index. Each per-type method first
 * asks the analytics service for a query scoped by team and users. It then hands that query, the
 * date range and the parsed day and hour filters to a report class. Hour-of-day results are
 * rotated by the configured day start shift, and the same shift labels the hour columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Categories;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByHours;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.GroupReportByTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroupUsers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

/// <summary>
/// Holds no state of its own, and every call reads the app settings snapshot fresh.
/// </summary>
public class CategoriesService(
    ICategoryDatabase categoryDatabase,
    TopGroupUsersReports topGroupUsersReports,
    AnalyticsService analyticsService,
    GlobalAppSettings globalAppSettings,
    CommonReportingQueries commonReportingQueries,
    GroupReportByTimeReports groupReportByTimeReport,
    GroupReportByHoursReports groupReportByHoursReports)
{
    public async Task<TopGroupUserViewModel[]> GetCategoriesByGroupsAsync(
        string categoryName,
        int? maxResultCount,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        int groupByUnit,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        var categoryGroups = await categoryDatabase.GetCategoryGroupsAsync(categoryName, cancellationToken).ConfigureAwait(false);
        // One report query runs per distinct GroupType, with all keys of that type passed
        // together.
        var categoryGroupsByType = categoryGroups.GroupBy(x => x.GroupType);

        var topGroupUsers = new List<TopGroupUserViewModel>();
        foreach (var groupByType in categoryGroupsByType)
        {
            var reportGroupType = groupByType.Key;
            var keys = groupByType.Select(g => g.Key).ToArray();
            // maxResultCount limits each per-type query, so the merged list can hold up to that
            // many entries per group type.
            var groups = await GetByGroupsAsync(reportGroupType, keys, maxResultCount, from, to, teamId, userIds, groupByUnit, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);
            topGroupUsers.AddRange(groups);
        }

        // A user found under several group types becomes one entry, and the first name seen is
        // kept; e.g. 2.5 and 1.0 hours for the same id give 3.5.
        var topGroupUserViewModels = topGroupUsers.GroupBy(x => x.Id).Select(x => new TopGroupUserViewModel
        {
            Id = x.Key,
            Name = x.First().Name,
            TotalHours = x.Sum(g => g.TotalHours),
        }).ToArray();

        return topGroupUserViewModels;
    }

    public async Task<TopGroupUserViewModel[]> GetByGroupsAsync(
        ReportGroupType groupType,
        string[] keys,
        int? maxResultCount,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        int groupByUnit,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        var query = await analyticsService
            .CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken)
            .ConfigureAwait(false);
        // The int groupByUnit is cast straight to GroupByUnit, and the day and hour strings are
        // parsed by AnalyticsService before querying.
        var topGroups = await topGroupUsersReports.GetAsync(new GetTopGroupUsersQuery(
            from.ToDate(),
            to.ToDate(),
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            (GroupByUnit)groupByUnit,
            keys,
            maxResultCount,
            query), cancellationToken).ConfigureAwait(false);

        return topGroups;
    }

    public async Task<GroupByTimeReportResult[]> GetCategoriesByTimeAsync(
        string serverFolderName,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        int groupByTime,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        // The name is URL-decoded for the database lookup, but the raw name is kept for the
        // returned result.
        var decodedServerFolderName = serverFolderName.UrlDecode();
        var categoryGroups = await categoryDatabase.GetCategoryGroupsAsync(decodedServerFolderName, cancellationToken).ConfigureAwait(false);

        var totalHours = new List<ByTimeDetailResult>();
        if (categoryGroups.Length > 0)
        {
            var groups = new List<GroupByTimeReportResult>();
            var categoryGroupsByType = categoryGroups.GroupBy(x => x.GroupType);
            foreach (var categoryGroupByType in categoryGroupsByType)
            {
                var reportGroupType = categoryGroupByType.Key;
                var keys = categoryGroupByType.Select(g => g.Key).ToArray();
                var groupsByType = await GetByTimeAsync(reportGroupType, keys, from, to, teamId, userIds, groupByTime, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

                groups.AddRange(groupsByType);
            }

            // Detail rows from all group types are flattened and summed per date; e.g. 1.5 and 2.0
            // hours on the same date give 3.5.
            totalHours.AddRange(groups.SelectMany(x => x.ByTimeDetails).GroupBy(x => x.Date).Select(x=> new ByTimeDetailResult(x.Key, x.Sum(g => g.TotalHours))));
        }
        else
        {
            // With no groups, a zero-hour series is built from the period start dates, using the
            // configured first day of week, so the time axis still has points.
            var weekStartDay = globalAppSettings.GetSnapshot().GetGeneralFirstDayOfWeek();
            totalHours = commonReportingQueries.GetStartDates(from.ToDate(), to.ToDate(), (GroupByTime)groupByTime, weekStartDay).Select(x => new ByTimeDetailResult(x.StartDateTime(), 0.0)).ToList();
        }

        // Always returns exactly one series, with the undecoded name in both of its first two
        // fields.
        return
        [
            new GroupByTimeReportResult(serverFolderName, serverFolderName, totalHours.ToArray())
        ];
    }

    public async Task<GroupByTimeReportResult[]> GetByTimeAsync(
        ReportGroupType groupType,
        string[] keys,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        int groupByTime,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        var query = await analyticsService
            .CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken);
        var groups = await groupReportByTimeReport.GetAsync(new(
            from.ToDate(), to.ToDate(),
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            (GroupByTime)groupByTime,
            keys, query), cancellationToken).ConfigureAwait(false);

        return groups;
    }

    public async Task<ByHoursViewModel> GetCategoriesByHoursAsync(
        string serverFolderName,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        var categoryGroups = await categoryDatabase.GetCategoryGroupsAsync(serverFolderName.UrlDecode(), cancellationToken).ConfigureAwait(false);
        // The shift is computed once and passed to every GetHoursAsync call, so all arrays are
        // rotated alike before being summed by index.
        var shiftDayStart = NoOfHoursToSkip(globalAppSettings.GetSnapshot().GetDayStartShift());

        // Stays null when the category has no groups, and CreateByHoursViewModel then returns an
        // empty series list.
        HoursViewModel? hours = null;
        var categoryGroupsByType = categoryGroups.GroupBy(x => x.GroupType);
        foreach (var categoryGroupByType in categoryGroupsByType)
        {
            var reportGroupType = categoryGroupByType.Key;
            var keys = categoryGroupByType.Select(g => g.Key).ToArray();
            var group = await GetHoursAsync(reportGroupType, keys, from, to, teamId, userIds, daysOfWeek, hoursOfDay, shiftDayStart, cancellationToken).ConfigureAwait(false);
            if (hours == null)
            {
                hours = group;
            }
            else
            {
                // Later groups are added index by index onto the first one, which keeps its Name.
                hours = hours with { TotalHours = AnalyticsService.SumByIndex([hours.TotalHours, group.TotalHours]) };
            }
        }

        var hourInfo = CreateByHoursViewModel(shiftDayStart, hours);

        return hourInfo;
    }

    public async Task<ByHoursViewModel> GetByHoursAsync(
        int type,
        string[] groupKeys,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        var shiftDayStart = NoOfHoursToSkip(globalAppSettings.GetSnapshot().GetDayStartShift());
        // The int type goes through a byte cast before becoming ReportGroupType.
        var hour = await GetHoursAsync((ReportGroupType)(byte)type, groupKeys, from, to, teamId, userIds, daysOfWeek, hoursOfDay, shiftDayStart, cancellationToken);
        var hourInfo = CreateByHoursViewModel(shiftDayStart, hour);

        return hourInfo;
    }

    public async Task<HoursViewModel> GetHoursAsync(
        ReportGroupType groupType,
        string[] keys,
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[] userIds,
        string daysOfWeek,
        string hoursOfDay,
        int shiftDayStart,
        CancellationToken cancellationToken)
    {
        var query = await analyticsService
            .CreateReportQueryAsync(groupType, teamId, userIds, cancellationToken)
            .ConfigureAwait(false);
        var groups = await groupReportByHoursReports.GetAsync(new GetGroupReportByHoursQuery(
            from.ToDate(), to.ToDate(),
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            GroupByUnit.Time,
            keys, query), cancellationToken).ConfigureAwait(false);

        // Single throws unless the report returns exactly one group for the given keys.
        var group = groups.Single();

        // Rotates the hour array left by shiftDayStart; e.g. shift 2 turns h0..h23 into h2..h23,
        // h0, h1, so index 0 is the hour the shifted day starts.
        var hour = new HoursViewModel(group.Name, group.TotalHours
            .Skip(shiftDayStart)
            .Concat(group.TotalHours.Take(shiftDayStart)).ToArray());

        return hour;
    }

    private int NoOfHoursToSkip(DayStartShift dayStartShift)
    {
        // A negative shift wraps to a positive skip count; e.g. -3 gives 21, while +2 gives 2.
        return dayStartShift >= DayStartShift.Zero ? dayStartShift.Hours : 24 + dayStartShift.Hours;
    }

    private ByHoursViewModel CreateByHoursViewModel(int shiftDayStart, HoursViewModel hours)
    {
        // A null hours value yields an empty series array instead of a null entry.
        return new ByHoursViewModel(GetDisplayHours(shiftDayStart), hours == null ? [] : [hours]);
    }

    private int[] GetDisplayHours(int shiftDayStart)
    {
        // Labels are offset by the shift and never wrapped to 0; e.g. shift 21 gives labels
        // starting 21, 22, and going past 23.
        return 0.Through(23).Select(h => shiftDayStart + h).ToArray();
    }
}
