/*
 * Converts email report data between formats. It turns a stored EmailReportSettings into the
 * server's EmailReport, and a legacy document holding a report and its state into the current
 * settings-and-state pair.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Settings;

public static class MailReportSettingsHelper
{
  public static Mailing.EmailReport.EmailReport? ToServerMailReportSettings(EmailReportSettings? report)
  {
    // Null input gives null output.
    if (report == null)
    {
      return null;
    }

    // Recipient type and mail report type go through the formatters' parse methods; all other
    // fields are copied in order.
    return new Mailing.EmailReport.EmailReport(
      report.Id,
      EmailReportRecipientTypeFormatter.ParseEmailReportRecipientType(report.RecipientType),
      report.TeamId,
      report.UserId,
      report.IsDailySelected,
      report.IsWeeklySelected,
      report.IsMonthlySelected,
      report.IsYearlySelected,
      report.Recipients,
      report.RecipientIds,
      report.TimeOfDay,
      EmailReportTypeFormatter.ParseMailReportType(report.MailReportType),
      report.OvertimeThreshold
    );
  }
  
  public static (EmailReportSettings EmailReport, EmailReportStateWithLegacySettings State) ToSaveFormat(
    LegacyEmailReportWithStateDocument reportWithState)
  {
    // In the new report, daily is off, recipient ids are empty and the overtime threshold is 0.
    // The legacy recipient text is split into lines, and legacy Annual maps to the yearly flag.
    var report = new EmailReportSettings(
      reportWithState.Id,
      null,
      reportWithState.TeamId,
      null,
      false,
      reportWithState.IsWeeklySelected,
      reportWithState.IsMonthlySelected,
      reportWithState.IsAnnualSelected,
      reportWithState.Recipients.SplitIntoLines(StringSplitOptions.None),
      [],
      reportWithState.StartTime,
      null,
      0,
      null
    );

    // Only the weekly, monthly and yearly last-sent values carry over, with AnnualLastSend
    // becoming YearlyLastSent; every other state slot is null.
    var state = new EmailReportStateWithLegacySettings(
      reportWithState.Id,
      null,
      null,
      WeeklyLastSent: reportWithState.WeeklyLastSend,
      null,
      MonthlyLastSent: reportWithState.MonthlyLastSend,
      null,
      YearlyLastSent: reportWithState.AnnualLastSend,
      null,
      null,
      null,
      null,
      null,
      null,
      null,
      null
    );

    return (report, state);
  }
}
