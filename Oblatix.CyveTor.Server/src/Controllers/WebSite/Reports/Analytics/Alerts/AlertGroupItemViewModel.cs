/*
 * Holds one dated entry of an alert group. The factory methods fill at most one of the nullable
 * StartTime, EndTime and Duration, chosen by alert kind. An absent-workday entry carries only the
 * date.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Alerts
{
    public class AlertGroupItemViewModel
    {
        public DateTime Date { get; set; }
        public int? StartTime { get; set; }
        public int? EndTime { get; set; }
        public int? Duration { get; set; }

        /// <summary>
        /// Stores the values as given, with no check that only one nullable value is present.
        /// </summary>
        public AlertGroupItemViewModel(DateTime date, int? startTime, int? endTime, int? duration)
        {
            Date = date;
            StartTime = startTime;
            EndTime = endTime;
            Duration = duration;
        }

        /// <summary>
        /// Only EndTime is set here, while StartTime and Duration stay null, so the filled value
        /// tells the entry's kind.
        /// </summary>
        public static AlertGroupItemViewModel CreateEarlyLeaveAlertItem(DateTime date, int endTime)
        {
            return new AlertGroupItemViewModel(date, null, endTime, null);
        }

        public static AlertGroupItemViewModel CreateLateArrivalAlertItem(DateTime date, int startTime)
        {
            return new AlertGroupItemViewModel(date, startTime, null, null);
        }

        public static AlertGroupItemViewModel CreateExpectedDurationAlertItem(DateTime date, int duration)
        {
            return new AlertGroupItemViewModel(date, null, null, duration);
        }

        public static AlertGroupItemViewModel CreateAbsentWorkdaysAlertItem(DateTime date)
        {
            return new AlertGroupItemViewModel(date, null, null, null);
        }
    }
}
