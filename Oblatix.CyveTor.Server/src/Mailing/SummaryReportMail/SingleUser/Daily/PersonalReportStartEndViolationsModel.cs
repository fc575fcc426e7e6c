/*
 * Turns start-time and end-time violation data into mail text. Each count becomes the number
 * followed by the translated word for days. Each violating day is formatted as weekday name, then
 * day.month.year, using the current culture's day names.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportStartEndViolationsModel(
    string StartTimeViolationDaysCount,
    string[] StartTimeViolationDays,
    string EndTimeViolationDaysCount,
    string[] EndTimeViolationDays
)
{
    public static PersonalReportStartEndViolationsModel Create(PersonalReportStartEndViolations violations, ITranslation translation)
    {
        // An empty list yields "0" plus the translated word and an empty day array.
        return new PersonalReportStartEndViolationsModel(violations.StartTimeViolationDays.Count.ToString() + " " + translation.Translate("days"),
            violations.StartTimeViolationDays.IsNullOrEmpty() ? [] : violations.StartTimeViolationDays.Select(d => d.ToString("dddd, d.M.yyyy")).ToArray(),
            violations.EndTimeViolationDays.Count.ToString() + " " + translation.Translate("days"),
            violations.EndTimeViolationDays.IsNullOrEmpty() ? [] : violations.EndTimeViolationDays.Select(d => d.ToString("dddd, d.M.yyyy")).ToArray()
            );
    }
}
