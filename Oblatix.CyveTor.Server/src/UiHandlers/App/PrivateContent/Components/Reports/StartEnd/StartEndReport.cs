/*
 * Builds a start/end attendance report from per-group daily work summaries. CreateFromResult has
 * GetItems project each group into an item, then has CreateHeader aggregate those items into a
 * header. GetItems averages start, end, active, away and span times over days with positive active
 * time. When a user's required presence has both bounds, it also counts weekday late arrivals and
 * early leaves. GetUserIdFromGroupId turns a group key into a user id for some groupBy values, and
 * only those groups get per-user expected settings.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public record StartEndReport(StartEndReportHeader Header, StartEndItem[] Items)
{
    public static StartEndReport CreateFromResult(
        DayStartShift dayStartShift,
        RequiredPresence? requiredPresence,
        int? expectedUserWorkHours,
        int groupBy,
        Dictionary<int, RequiredPresence> expectedPresenceByUser,
        Dictionary<int, int> expectedDurationByUser,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        // ToArray runs the lazy per-group projection once, so the header and the returned report
        // share the same item objects instead of recomputing them.
        var items = GetItems(
            dayStartShift,
            requiredPresence,
            expectedUserWorkHours,
            groupBy,
            expectedPresenceByUser,
            expectedDurationByUser,
            groupedDayWorkSummaries)
            .ToArray();


        // Header totals use only the global required presence and groupBy, so per-user presence
        // alone never turns them on.
        var calculatePresenceTotal = requiredPresence is { From: not null, To: not null } && groupBy != 1;
        var header = CreateHeader(items, calculatePresenceTotal);

        return new StartEndReport(header, items);
    }

    private static IEnumerable<StartEndItem> GetItems(
        DayStartShift dayStartShift,
        RequiredPresence? requiredPresence,
        int? expectedUserWorkHours,
        int groupBy,
        Dictionary<int, RequiredPresence> expectedPresenceByUser,
        Dictionary<int, int> expectedUserWorkHoursByUser,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        return groupedDayWorkSummaries.Select(x =>
        {
            // All dates of the group are flattened, and days with zero active time are dropped
            // from every figure below. For example, days with active 0, 3600 and 7200 leave two
            // workdays.
            var workdays = x.Value
                .SelectMany(d => d.Value)
                .Where(v => v.ActiveTime > TimeSpanSeconds.Zero)
                .ToArray();

            // Averages are null when no workday remains. AverageActiveTime and AverageAwayTime
            // cast the sum to int and then use integer division, so 3600 and 7201 give 5400.
            // ExpectedDuration is set only for user groups and falls back to expectedUserWorkHours
            // when the helper returns null.
            var item = new StartEndItem
            {
                GroupId = x.Key.GroupId,
                GroupName = x.Key.Name,
                DataExists = workdays.Any(),
                AverageStartTime = workdays.Any()
                    ? ((TimeSpan)workdays.AverageStartTime(at => at.DayInterval.Start, dayStartShift)
                        .ToTimeSpanSeconds())
                        .StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
                    : null,
                AverageEndTime = workdays.Any()
                    ? ((TimeSpan)workdays.AverageEndTime(at => at.DayInterval.End, dayStartShift)
                        .ToTimeSpanSeconds())
                        .EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
                    : null,
                AverageActiveTime = workdays.Any()
                    ? (int)workdays.Sum(d => (TimeSpanSeconds?)d.ActiveTime) / workdays.Length
                    : null,
                AverageAwayTime = workdays.Any()
                    ? (int)workdays.Sum(d => (TimeSpanSeconds?)d.AwayTime) / workdays.Length
                    : null,
                Duration = workdays.Any()
                    ? (int?)workdays.Average(d => RangeService.GetDuration(d.DayInterval.Start.ToTimeSpanSeconds(),
                        d.DayInterval.End.ToTimeSpanSeconds()))
                    : null,
                ExpectedDuration = GetUserIdFromGroupId(x.Key.GroupId, groupBy) is int item1
                    ? (CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(item1,
                          expectedUserWorkHoursByUser) ??
                       expectedUserWorkHours)
                    : null,
            };
            // Groups that do not map to a user get an empty presence pair, so their expected times
            // and day counts stay unset.
            var requiredFromTo = GetUserIdFromGroupId(x.Key.GroupId, groupBy) is int userId ?
                    CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userId, requiredPresence, expectedPresenceByUser) :
                    new RequiredPresence(null, null);
            if (requiredFromTo is { From: not null, To: not null })
            {
                // Weekend days still count in the averages above but are left out of the late and
                // early counts.
                var workdaysWithoutWeekends = workdays
                    .Where(ad => ad.IsWeekend is false)
                    .ToArray();

                item.ExpectedStartTime = requiredFromTo.FromTotalSeconds;
                item.ExpectedEndTime = requiredFromTo.ToTotalSeconds;
                // A day is an early leave when its shifted end is strictly before the required
                // end, and a late day when its shifted start is strictly after the required start.
                // Equal times count as on time.
                item.DaysEarlyLeave = workdaysWithoutWeekends.Any()
                    ? workdaysWithoutWeekends
                        .Count(wd =>
                            ((TimeSpan)wd.DayInterval.End.ToTimeSpanSeconds())
                                .EndTimeSpanToSecondsWithDayStartShift(dayStartShift) < requiredFromTo.ToTotalSeconds)
                    : null;
                item.DaysLateForWork = workdaysWithoutWeekends.Any()
                    ? workdaysWithoutWeekends
                        .Count(wd =>
                            ((TimeSpan)wd.DayInterval.Start.ToTimeSpanSeconds())
                                .StartTimeSpanToSecondsWithDayStartShift(dayStartShift) > requiredFromTo.FromTotalSeconds)
                    : null;
            }

            return item;
        });
    }

    private static StartEndReportHeader CreateHeader(StartEndItem[] items, bool calculatePresenceTotal)
    {
        // A null or empty item array yields the empty header.
        if (items == null || items.Length == 0)
        {
            return StartEndReportHeader.Empty;
        }

        // The ! accesses rely on GetItems filling all three averages whenever DataExists is true.
        // Group averages are not weighted by day count, so starts of 32400 and 36000 give 34200
        // regardless of how many days each group had.
        var dataExistItems = items.Where(x => x.DataExists).ToArray();
        if (dataExistItems.Length == 0)
        {
            return StartEndReportHeader.Empty;
        }

        var unitHeader = StartEndReportHeader.Empty with
        {
            AverageStartTime = (int)dataExistItems.Average(x => x.AverageStartTime!.Value),
            AverageEndTime = (int)dataExistItems.Average(x => x.AverageEndTime!.Value),
            AverageDuration = (int)dataExistItems.Average(x => x.Duration!.Value)
        };

        if (calculatePresenceTotal is false)
        {
            return unitHeader;
        }

        // Sum over nullable ints skips null counts and returns 0 when all are null, so both Ok
        // flags are then true.
        var totalEarlyLeave = items.Sum(x => x.DaysEarlyLeave);
        var totalLateForWork = items.Sum(x => x.DaysLateForWork);

        var header = unitHeader with
        {
            RequiredPresenceEnabled = true,
            TotalEarlyLeave = totalEarlyLeave,
            TotalLateForWork = totalLateForWork,
            TotalEarlyLeaveOk = totalEarlyLeave == 0,
            TotalLateForWorkOk = totalLateForWork == 0
        };

        return header;
    }

    internal static int? GetUserIdFromGroupId(string? groupId, int groupBy)
    {
        if (groupId == null)
        {
            return null;
        }

        // With groupBy 2 the whole id is parsed, and with 3 only the part before the first ';' is
        // parsed, so "42;7" gives 42. A non-numeric part makes int.Parse throw.
        return groupBy switch
        {
            2 => int.Parse(groupId),
            3 => int.Parse(groupId.Split(';')[0]),
            _ => null
        };
    }
}
