/*
 * Pairs the top categories for the current day with those for the previous day.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report;

public record TeamReportDayCategoriesComparison(
    TeamReportIntervalCategory[] CurrentDayTopCategories,
    TeamReportIntervalCategory[] PreviousDayTopCategories
);
