/*
 * Builds the header figures for a start/end report. It averages start time, end time and duration
 * across days that have recorded intervals. When exactly one user is given, it also counts late
 * starts and early leaves against that user's required presence, and checks the average duration
 * against the expected work hours. The averages are filled first with every Ok flag set to true,
 * and a flag is narrowed only when the user's settings supply a bound.
 */
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// Times and durations are held as seconds, and each Ok flag stays true unless a matching
/// requirement exists and the value breaks it.
/// </summary>
public class StartEndDetailsHeader
{
    public int? AverageStartTime { get; set; }
    public bool AverageStartTimeOk { get; set; }
    public int? AverageEndTime { get; set; }
    public bool AverageEndTimeOk { get; set; }
    public int? AverageDuration { get; set; }
    public bool? AverageDurationOk { get; set; }
    public int? TotalLateForWork { get; set; }
    public int? TotalEarlyLeave { get; set; }
    public bool TotalLateForWorkOk { get; set; }
    public bool TotalEarlyLeaveOk { get; set; }
    /// <summary>
    /// Both flags turn true only on the single-user path, when that user has required presence or
    /// an expected duration.
    /// </summary>
    public bool RequiredPresenceEnabled { get; set; }
    public bool ExpectedUserWorkHoursEnabled { get; set; }

    public static StartEndDetailsHeader CreateFromResult(
        DayStartShift dayStartShift,
        RequiredPresence requiredPresence,
        int? expectedUserWorkHoursInSeconds,
        int[] userIds,
        Dictionary<int, int> expectedUserWorkHoursByUser,
        Dictionary<int, RequiredPresence> expectedPresenceByUser,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var couldBeSelectedUserName = userIds is { Length: 1 };
        // Flattens the groups into one map keyed by date and drops dates where no summary has an
        // interval; ToDictionary throws if the same date appears in two groups.
        var data = groupedDayWorkSummaries.SelectMany(a => a.Value.Where(x => x.Value.Any(ad => ad.DayInterval != null)))
            .ToDictionary(a => a.Key, d => d.Value);

        var result = new StartEndDetailsHeader
        {
            AverageStartTime = data.Any()
                ? (int?)data.Average(x => ((TimeSpan?)x.Value.AverageStartTime(c => c.DayInterval?.Start, DayStartShift.Zero)?.ToTimeSpanSeconds())
                    ?.StartTimeSpanToSecondsWithDayStartShift(dayStartShift: dayStartShift))
                : null,
            AverageEndTime = data.Any()
                ? (int?)data.Average(x => ((TimeSpan?)x.Value.AverageEndTime(c => c.DayInterval?.End, DayStartShift.Zero)?.ToTimeSpanSeconds())
                    ?.EndTimeSpanToSecondsWithDayStartShift(dayStartShift))
                : null,
            AverageDuration = data.Any()
                ? (int?)data.Average(x => x.Value.Average(c =>
                        RangeService.GetDuration(c.DayInterval?.Start.ToTimeSpanSeconds(), c.DayInterval?.End.ToTimeSpanSeconds())))
            : null,
            AverageStartTimeOk = true,
            AverageEndTimeOk = true,
            AverageDurationOk = true
        };

        // With zero or several users there is no single presence or expected duration to compare
        // against, so the Ok flags stay true.
        if (!couldBeSelectedUserName) return result;
                
        // Keeps dates where at least one summary is not a weekend, then takes every summary of
        // those dates.
        GroupDayWorkSummary[] days = data.Where(x => x.Value.Any(ad => ad.IsWeekend is false))
                .SelectMany(c => c.Value)
                .ToArray();
        
        var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds[0], requiredPresence, expectedPresenceByUser);
        if (userRequiredFromTo.From != null && userRequiredFromTo.To != null)
        {
            result.RequiredPresenceEnabled = true;
            // A day whose interval is null compares as false and is counted in neither total; for
            // example, with a From of 32400 seconds, a shifted start of 33300 counts as late.
            result.TotalEarlyLeave = days.Any()
                ? days.Count(wd => ((TimeSpan?)wd.DayInterval?.End.ToTimeSpanSeconds())
                    ?.EndTimeSpanToSecondsWithDayStartShift(dayStartShift: dayStartShift) < userRequiredFromTo.ToTotalSeconds)
                : null;
            result.TotalLateForWork = days.Any()
                ? days.Count(wd => ((TimeSpan?)wd.DayInterval?.Start.ToTimeSpanSeconds())
                    ?.StartTimeSpanToSecondsWithDayStartShift(dayStartShift: dayStartShift) > userRequiredFromTo.FromTotalSeconds)
                : null;
            // A count of zero, or no days at all, gives Ok; a single late or early day makes it
            // false.
            result.TotalEarlyLeaveOk = !result.TotalEarlyLeave.HasValue || result.TotalEarlyLeave <= 0;
            result.TotalLateForWorkOk = !result.TotalLateForWork.HasValue || result.TotalLateForWork <= 0;
            result.AverageStartTimeOk = !result.AverageStartTime.HasValue || result.AverageStartTime <= userRequiredFromTo.FromTotalSeconds;
            result.AverageEndTimeOk = !result.AverageEndTime.HasValue || result.AverageEndTime >= userRequiredFromTo.ToTotalSeconds;
        }
        
        // A per-user expected duration takes precedence over the global one; if both are null, the
        // duration check is skipped.
        var userExpectedDuration = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(
            userId: userIds[0],
            expectedUserWorkHoursByUser
        ) ?? expectedUserWorkHoursInSeconds;

        if (userExpectedDuration != null)
        {
            result.ExpectedUserWorkHoursEnabled = true;
            // Without an average duration, AverageDurationOk keeps its default of true.
            if (result.AverageDuration.HasValue)
                result.AverageDurationOk = result.AverageDuration - userExpectedDuration >= 0;
        }

        return result;
    }
}
