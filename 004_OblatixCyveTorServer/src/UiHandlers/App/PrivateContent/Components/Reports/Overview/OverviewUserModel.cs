/*
 * Declares the overview row record with its reported fields, mostly nullable seconds. It also
 * holds the two helpers that Create uses to turn a day's status set and optional leave type into a
 * display label and an icon colour. Both helpers give a leave type priority over the status set.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.TranslationServices;
// ReSharper disable ClassNeverInstantiated.Global


namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;

public partial record OverviewUserModel(string UserId,
                                        string UserDisplayName,
                                        string Status,
                                        string IconColor,
                                        int? StartTime,
                                        int? EndTime,
                                        bool IsStartTimeOk,
                                        int? ExpectedStartTime,
                                        int? AwayDuringWork,
                                        int? SecondsSinceLastActiveTime,
                                        StopwatchModel[] Stopwatch,
                                        int? ExpectedUserWorkHoursInSeconds,
                                        int? Duration,
                                        int? DeltaWeek,
                                        int? DeltaMonth,
                                        bool? HasOvertime,
                                        decimal? PercentAway,
                                        UserDayStatus[] UserStatus)
{
    /// <summary>
    /// Checks in a fixed order: the leave type name first, then Present, Away and Absent, each
    /// mapped to a translation key. Present gets a different key for past dates than for today, and
    /// a set with none of these falls back to the leave label.
    /// </summary>
    private static string GetUserStatusString(IReadOnlySet<UserDayStatus> set,
                                              LeaveType leaveType,
                                              Translation translation,
                                              DateOnly date,
                                              DateOnly today)
    {
        if (leaveType != null)
        {
            return leaveType.Name;
        }

        // ReSharper disable once InvertIf
        if (set.Contains(UserDayStatus.Present))
        {
            return date != today
                       ? translation.Mapper.GetValueOrDefault("presentAtWork")
                       : translation.Mapper.GetValueOrDefault("userDayStateOptions.active");
        }

        if (set.Contains(UserDayStatus.Away))
        {
            return translation.Mapper.GetValueOrDefault("userDayStateOptions.away");
        }

        if (set.Contains(UserDayStatus.Absent))
        {
            return translation.Mapper.GetValueOrDefault("userDayStateOptions.absent");
        }

        return translation.Mapper.GetValueOrDefault("userDayStateOptions.leave");
    }

    /// <summary>
    /// The leave colour wins; otherwise Present gives the active CSS variable, Away the away one,
    /// and anything else the absent one. So a set with no known status is coloured absent even
    /// though its label uses the leave key.
    /// </summary>
    private static string GetIconColor(IReadOnlySet<UserDayStatus> set,
                                       LeaveType leaveType)
    {
        // ReSharper disable once InvertIf
        if (leaveType != null)
        {
            return leaveType.Color;
        }

        if (!set.Contains(UserDayStatus.Present))
        {
            if (!set.Contains(UserDayStatus.Away))
            {
                return "var(--status-absent-background)";
            }

            return "var(--status-away-background)";
        }

        return "var(--status-active-background)";
    }
}
