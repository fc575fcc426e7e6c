namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
/// <summary>
/// One category in a report, with its name, colour and usage as a whole percentage.
/// </summary>
public record PersonalReportIntervalCategory(
  string Name,
  string Color,
  int UsagePct);
