/*
 * Expands a date range into report items, one for each day that passes the weekday filter. Each
 * item gets its day classification and the summed work time from the grouped summaries.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours.Details;

public record TotalHoursDetailsResponse(TotalHoursDetailsItem[] Items)
{
    public static TotalHoursDetailsItem[] CreateFromResult(
        DateOnly fromDate,
        DateOnly toDate,
        DayOfWeek[]? daysOfWeek,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries,
        bool shouldIncludeLeaveType
    )
    {
        // Single requires exactly one group and throws otherwise; only days where some summary has
        // positive ActiveTime are kept.
        var activeDaySummary = groupedDayWorkSummaries
            .Single()
            .Value
            .Where(static v => v.Value.Any(static d => d.ActiveTime > TimeSpanSeconds.Zero))
            .ToArray();

        // A null daysOfWeek keeps every day, while [Monday] keeps only Mondays.
        var days = fromDate
            .Through(toDate)
            .Where(d => daysOfWeek is null || daysOfWeek.Any(dof => dof == d.DayOfWeek))
            .ToArray();

        return days
            .Select(d =>
            {
                var model = DayWorkTypeInfoModel.Create(d, workFreeDays, additionalWorkDays, d.IsWeekend());

                // With no matching entry, SingleOrDefault returns a default pair whose Value is
                // null.
                var daySummaries = activeDaySummary
                    .SingleOrDefault(x => x.Key == d)
                    .Value;

                // A day whose summaries all have zero ActiveTime therefore gets null rather than
                // 0.
                int? totalWorkTime = daySummaries is null
                    ? null
                    : (int)(long)daySummaries.Sum(static x => x.WorkTime);

                return new TotalHoursDetailsItem(
                    d,
                    totalWorkTime,
                    new DayWorkTypeInfoViewModel(model.Type.ToDayWorkTypeModel(), model.Name),
                    shouldIncludeLeaveType
                        ? LeaveTypeWithTranslatedName.Create(daySummaries?.FirstOrDefault()?.LeaveType)
                        : null
                );
            })
            .ToArray();
    }
}
