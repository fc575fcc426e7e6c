/*
 * Defines the report's result shape and the model for one location on one day. A stored location
 * summary becomes minute-based times plus a productive percentage, which is null only when
 * productivity is undefined and no time was classified.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record GetWorkplaceReportResponse(
    WorkplaceReportLocationSummaryModel Office,
    WorkplaceReportLocationSummaryModel Remote,
    WorkplaceReportDaySummaryModel[] Days,
    bool WorkplaceSettingsDefined,
    bool IsProductivityDefined);

public record WorkplaceReportDayLocationModel(
    TimeSpanMinutes ActiveTime,
    TimeOnlyMinutes Start,
    TimeOnlyMinutes End,
    decimal? ProductivePercentage
)
{
    public static WorkplaceReportDayLocationModel? Create(
        DayWorkplaceLocationSummary? summary,
        bool isProductivityDefined)
    {
        // A location with no summary that day becomes null rather than a zero-filled model.
        if (summary is null)
            return null;

        var activeTime = (TimeSpanMinutes)summary.ActiveTime;
        var start = (TimeOnlyMinutes)summary.Interval.Start;
        var end = (TimeOnlyMinutes)summary.Interval.End;

        var productivePct = WorkplaceReportCalculator.ProductivePercentage(
            summary.ProductiveTime,
            summary.UnproductiveTime,
            isProductivityDefined);

        // The calculator's int percentage becomes decimal and null stays null, so 0 s productive
        // and 0 s unproductive with productivity undefined gives null.
        return new WorkplaceReportDayLocationModel(
            activeTime,
            start,
            end,
            productivePct is not null ? (decimal)productivePct : null);
    }
}
