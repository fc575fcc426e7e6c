/*
 * Result of a usage details request: optional averages for active time, away time and
 * interruptions, plus grid, chart and details-grid data.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Usage;

public record UsageDetailsResponse(
        int? AverageActiveTime,
        int? AverageAwayTime,
        double? AvgInterruptions,
        UsageHandlerGridData UsageGridData,
        UsageHandlerChartData UsageChartData,
        UsageHandlerDetailsGridData UsageDetailsGridData);
