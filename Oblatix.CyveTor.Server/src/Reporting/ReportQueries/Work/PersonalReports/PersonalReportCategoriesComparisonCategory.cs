/*
 * Holds one category's name, color and whole-number usage percentage for the monthly top-category
 * comparison.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.Views;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public record PersonalReportCategoriesComparisonCategory(string Name, string Color, int UsagePct);
