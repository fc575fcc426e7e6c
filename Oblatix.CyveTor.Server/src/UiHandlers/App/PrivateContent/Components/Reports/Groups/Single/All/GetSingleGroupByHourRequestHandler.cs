/*
 * Handles the by-hour request. It URL-decodes the comma-separated group keys and passes them, with
 * the date range, team, users and weekday and hour filters, to the categories service. It then
 * converts the service result with SingleGroupByHoursUsageModel.FromByHoursViewModel and wraps it
 * in the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    public class GetSingleGroupByHourRequestHandler : IRequestHandler<GetSingleGroupByHourRequest, GetSingleGroupByHourResponse>
    {
        private readonly CategoriesService _categoriesService;
        public GetSingleGroupByHourRequestHandler(CategoriesService categoriesService)
        {
            _categoriesService = categoriesService;
        }
        
        public async Task<GetSingleGroupByHourResponse> Handle(GetSingleGroupByHourRequest request, CancellationToken cancellationToken)
        {
            // The keys are split before they are decoded, so an encoded comma stays inside its
            // key. Empty pieces are kept, so "a,,b" gives three keys with an empty middle one. A
            // null GroupKeys throws here.
            var result = await _categoriesService.GetByHoursAsync(
                request.Type,
                request.GroupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray(),
                request.From,
                request.To,
                request.TeamId,
                request.UserIds,
                request.DaysOfWeek,
                request.HoursOfDay,
                cancellationToken
            ).ConfigureAwait(false);

            return new GetSingleGroupByHourResponse(
                SingleGroupByHoursUsageModel.FromByHoursViewModel(result)
            );
        }
    }
}
