/*
 * Holds the top categories for the current and previous day; either array may be null.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDayCategoriesComparison(PersonalReportIntervalCategory[]? CurrentDayTopCategories, PersonalReportIntervalCategory[]? PreviousDayTopCategories);
