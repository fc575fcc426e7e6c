/*
 * Fetches productivity source data for a report request by passing the request's filters to
 * ProductivitySourceDataService.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public class ProductivityRequestSourceDataReader(ProductivitySourceDataService productivitySourceDataService)
{
    public async Task<ProductivitySourceData> GetAsync(IProductivityRequest request, CancellationToken cancellationToken = default)
    {
        // User ids come in as strings and are converted with int.Parse before the service call, so
        // a non-numeric id throws FormatException and the service is never queried.
        var sourceData = await productivitySourceDataService.GetAsync(request.From, request.To, request.UserIds.Select(int.Parse).ToArray(), request.TeamId, request.DaysOfWeek, request.HoursOfDay, cancellationToken).ConfigureAwait(false);
        return sourceData;
    }
}
