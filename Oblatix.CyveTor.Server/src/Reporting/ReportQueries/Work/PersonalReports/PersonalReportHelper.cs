/*
 * Finds the user's next leave day within the coming week and turns it into a translated notice
 * that names the weekday and the number of days remaining.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public static class PersonalReportHelper
{
    public static PersonalReportLeave? GetUpcomingUserLeave(DayWorkSummary[] dayWorkSummaries, DateOnly today, ITranslation translation)
    {
        // Takes the first match in array order. The window runs from today to today plus seven
        // days inclusive, so eight dates qualify.
        var firstUpcomingLeave = dayWorkSummaries
            .FirstOrDefault(d => d.Date >= today && d.Date <= today.AddDays(7) && d.LeaveType is not null);

        // When the first match is today, no notice is produced, even if later leave days fall in
        // the window.
        if (firstUpcomingLeave is not null && firstUpcomingLeave.Date == today)
            return null;

        if (firstUpcomingLeave?.LeaveType is not null)
        {
            // The {days} value is the difference between the two dates at midnight. For example,
            // leave three days after today fills in "3", and {onDayOfWeek} is replaced with the
            // translated weekday.
            var dayInNDaysText = translation.Translate("myDashboard.leaveInXDays")
                .Replace("{onDayOfWeek}", firstUpcomingLeave.Date.DayOfWeek switch
                {
                    DayOfWeek.Monday => translation.Translate("myDashboard.onMonday"),
                    DayOfWeek.Tuesday => translation.Translate("myDashboard.onTuesday"),
                    DayOfWeek.Wednesday => translation.Translate("myDashboard.onWednesday"),
                    DayOfWeek.Thursday => translation.Translate("myDashboard.onThursday"),
                    DayOfWeek.Friday => translation.Translate("myDashboard.onFriday"),
                    DayOfWeek.Saturday => translation.Translate("myDashboard.onSaturday"),
                    DayOfWeek.Sunday => translation.Translate("myDashboard.onSunday"),
                    _ => throw new ArgumentOutOfRangeException("dayOfWeek", firstUpcomingLeave.Date.DayOfWeek, null)
                })
                .Replace("{days}", (firstUpcomingLeave.Date.ToDateTime(TimeOnly.MinValue) - today.ToDateTime(TimeOnly.MinValue)).Days.ToString());
            
            // The name comes from the leave type, and the description carries the filled-in
            // translated text.
            return new PersonalReportLeave(
                firstUpcomingLeave.LeaveType.Name,
                dayInNDaysText);
        }

        return null;
    }
}
