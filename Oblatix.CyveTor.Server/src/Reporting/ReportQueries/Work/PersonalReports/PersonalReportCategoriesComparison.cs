/*
 * Pairs the current month's top categories with the previous month's, each as an array of name,
 * color and usage percentage entries.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.Views;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportCategoriesComparison(
    PersonalReportCategoriesComparisonCategory[] CurrentMonthTopCategories,
    PersonalReportCategoriesComparisonCategory[] PreviousMonthTopCategories);
