/*
 * Returns only the donut chart part of the productivity report. It reads the same source data as
 * the full report, builds the chart from the times, the translation and one settings snapshot, and
 * wraps it in a response.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;

public class GetProductivityDonutChartRequestHandler(ProductivityRequestSourceDataReader sourceDataReader, GlobalAppSettings appSettings) : IRequestHandler<GetProductivityDonutChartRequest, GetProductivityDonutChartResponse>
{
    public async Task<GetProductivityDonutChartResponse> Handle(GetProductivityDonutChartRequest request, CancellationToken cancellationToken)
    {
        var snapshot = appSettings.GetSnapshot();

        // The third element, the timeline filter, is discarded because the chart needs only the
        // times and the translation.
        var (times, translation, _) = await sourceDataReader.GetAsync(request, cancellationToken).ConfigureAwait(false);
        var donutChart = ProductivityDonutChartModel.Create(times, translation, snapshot);

        return new GetProductivityDonutChartResponse(donutChart);
    }
}
