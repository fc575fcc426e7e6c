/*
 * Carries just the donut chart model back to the caller.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record GetProductivityDonutChartResponse(ProductivityDonutChartModel DonutChart);
