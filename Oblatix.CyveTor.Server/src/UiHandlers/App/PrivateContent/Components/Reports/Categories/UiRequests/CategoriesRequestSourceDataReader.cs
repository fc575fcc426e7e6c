/*
 * Turns a categories report request into a call on the categories source data service. It passes
 * the date range, team, and day and hour filters through unchanged, and converts the user ids from
 * strings to integers.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class CategoriesRequestSourceDataReader
{
    private readonly CategoriesSourceDataService _categoriesSourceDataService;

    public CategoriesRequestSourceDataReader(CategoriesSourceDataService categoriesSourceDataService)
        => _categoriesSourceDataService = categoriesSourceDataService;

    public async Task<CategoriesSourceData> GetAsync(
        ICategoriesRequest request,
        CancellationToken cancellationToken = default)
    {
        // int.Parse runs on each id in turn, so a non-numeric user id throws FormatException
        // before the service is queried.
        var sourceData = await _categoriesSourceDataService.GetAsync(
            request.From,
            request.To,
            request.UserIds.Select(int.Parse).ToArray(),
            request.TeamId,
            request.DaysOfWeek,
            request.HoursOfDay,
            cancellationToken).ConfigureAwait(false);

        return sourceData;
    }
}
