/*
 * Builds the display strings for one comparison day of the personal daily report mail, formatting
 * hours and adding translated labels. When there is no day, every time field becomes a dash and
 * MostProductive shows the translated no-data text.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
public record PersonalReportDailyDayComparisonMailModel(
  string Overtime,
  string TimeAtWork,
  string ActiveTime,
  string Started,
  string Ended,
  string MostProductive,
  string RemotePercentage)
{
  public static PersonalReportDailyDayComparisonMailModel Create(
    PersonalReportDailyComparisonDay? day,
    IGlobalAppSettingsSnapshot snapshot,
    ITranslation translation)
  {
    if (day is null)
    {
      return new PersonalReportDailyDayComparisonMailModel(
        Overtime: "-",
        TimeAtWork: "-",
        ActiveTime: "-",
        Started: "-",
        Ended: "-",
        MostProductive: translation.Translate("noData"),
        RemotePercentage: null!);
    }

    // Hours are rounded to two decimals and given an "h" suffix, so 90 minutes becomes "1.5h".
    var overtimeValue = Math.Round(day.Overtime.TotalHours, 2) + "h";

    // Only TimeAtWork goes through ToTimeSpanString with the configured display decimal separator.
    var decimalSeparator = snapshot.GetDisplayDecimalSeparator();
    var formattedTimeAtWork = day.TimeAtWork.ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator));
    var activeTimeValue = Math.Round(day.ActiveTime.TotalHours, 2) + "h";

    // Started and Ended get a translated late-arrival or early-leave note in parentheses only when
    // flagged. Adding null to a string adds nothing, so unflagged times stay bare.
    return new PersonalReportDailyDayComparisonMailModel(
      Overtime: overtimeValue,
      TimeAtWork: formattedTimeAtWork,
      ActiveTime: activeTimeValue,
      Started: day.Started + (day.IsStartedLate ? " (" + translation.Translate("summaryReportMail.lateArrival") + ")" : null),
      Ended: day.Ended + (day.IsEndedEarly ? " (" + translation.Translate("summaryReportMail.earlyLeave") + ")" : null),
      MostProductive: day.MostProductive,
      RemotePercentage: day.RemotePercentage + "% (" + translation.Translate("summaryReportMail.remote") + ")");
  }
}
