namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
/// <summary>
/// Display form of one top category, with its usage percentage already turned into text.
/// </summary>
public record PersonalReportDailyMailDayTopCategoryModel(
  string Name,
  string Color,
  string UsagePercentage);
