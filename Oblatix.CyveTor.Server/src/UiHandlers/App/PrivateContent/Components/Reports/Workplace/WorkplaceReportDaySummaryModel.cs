/*
 * Builds one day's workplace report row, holding separate office and remote location models for
 * that date.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record WorkplaceReportDaySummaryModel(
    DateOnly Date,
    WorkplaceReportDayLocationModel Office,
    WorkplaceReportDayLocationModel Remote)
{
    /// <summary>
    /// A null daySummary passes null for both Office and Remote through the ?. operators, so a row
    /// is still produced for the date.
    /// </summary>
    public static WorkplaceReportDaySummaryModel Create(DateOnly date, Workplaces.DayWorkplaceSummary daySummary, bool isProductivityDefined)
    {
        return new WorkplaceReportDaySummaryModel(
            date,
            WorkplaceReportDayLocationModel.Create(daySummary?.Office, isProductivityDefined),
            WorkplaceReportDayLocationModel.Create(daySummary?.Remote, isProductivityDefined)
        );
    }
}
