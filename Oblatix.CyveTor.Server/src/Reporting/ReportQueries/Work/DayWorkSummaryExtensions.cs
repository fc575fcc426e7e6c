/*
 * Derives the set of status flags for one user's day from a day work summary. A leave type decides
 * the result on its own. A missing summary or day interval means absent, and any day other than
 * today that has an interval counts as present. For today, presence depends on the current time,
 * and late-arrival, early-leave and overtime flags can be added on top.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Overview;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;

public static class DayWorkSummaryExtensions
{
    public static IReadOnlySet<UserDayStatus> GetUserDayStatus(this DayWorkSummary dayWorkSummary, DateOnly today)
    {
        return GetUserDayStatuses().ToHashSet();

        IEnumerable<UserDayStatus> GetUserDayStatuses()
        {
            // Null-conditional access lets a null summary fall through to Absent.
            if (dayWorkSummary?.LeaveType != null)
            {
                yield return UserDayStatus.Leave;
                yield break;
            }

            if (dayWorkSummary?.DayInterval == null)
            {
                yield return UserDayStatus.Absent;
                yield break;
            }

            if (dayWorkSummary.Date != today)
            {
                yield return UserDayStatus.Present;
                yield break;
            }

            // The UTC clock is moved back ten minutes and only the time of day is compared. At
            // 17:05 with an interval ending at 17:00, now is 16:55, so the user is still present.
            var now = Clock.DateTimeUtcNow().AddMinutes(-10);

            if (now.TimeOfDay < dayWorkSummary.DayInterval.End.ToTimeSpan())
            {
                yield return UserDayStatus.Present;
            }
            else
            {
                yield return UserDayStatus.Absent;
            }

            // These flags are checked only for today and sit alongside Present or Absent.
            if (dayWorkSummary.ArrivedLate)
            {
                yield return UserDayStatus.LateArrival;
            }

            if (dayWorkSummary.LeftEarly)
            {
                yield return UserDayStatus.EarlyLeave;
            }

            if (dayWorkSummary.OvertimeViolation)
            {
                yield return UserDayStatus.OvertimeViolation;
            }
        }
    }
}
