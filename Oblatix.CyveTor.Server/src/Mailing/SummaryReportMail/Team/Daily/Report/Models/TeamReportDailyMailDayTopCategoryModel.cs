/*
 * Display-ready name, colour and usage percentage string for one category.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

public record TeamReportDailyMailDayTopCategoryModel(string Name, string Color, string UsagePercentage);
