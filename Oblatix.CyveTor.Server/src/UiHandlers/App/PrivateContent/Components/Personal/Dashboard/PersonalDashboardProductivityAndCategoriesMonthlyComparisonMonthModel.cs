/*
 * Maps one month of a productivity and categories comparison into a dashboard record. Create
 * copies the productivity percent and the most productive entry from the range. It reduces each
 * top category to its name, color and usage percent.
 */
using System.Linq;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;


namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel(int? ProductivityPct, string? MostProductive, PersonalDashboardMonthTopCategoryModel[]? TopCategories)
    {
        public static PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel Create(PersonalProductivityAndCategoriesReportComparisonRange comparisonRangeData, PersonalReportCategoriesComparisonCategory[]? topCategories)
        {
            // The null-conditional Select keeps a null category array null in the model rather
            // than turning it into an empty array.
            return new PersonalDashboardProductivityAndCategoriesMonthlyComparisonMonthModel(comparisonRangeData.ProductivityPct, comparisonRangeData.MostProductive, topCategories?.Select(c => new PersonalDashboardMonthTopCategoryModel(c.Name, c.Color, c.UsagePct)).ToArray());
        }
    }
}
