/*
 * Handles the by-time request. It decodes the group keys and hands them to the categories service,
 * with the date range, team, users, grouping unit and weekday and hour filters. Each returned
 * result is mapped through SingleGroupByTimeUsageModel.FromGroupByTimeReportResult into the
 * response array, in the service's order.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All
{
    public class GetSingleGroupByTimeRequestHandler : IRequestHandler<GetSingleGroupByTimeRequest, GetSingleGroupByTimeResponse>
    {
        private readonly CategoriesService _categoriesService;
        public GetSingleGroupByTimeRequestHandler(CategoriesService categoriesService)
        {
            _categoriesService = categoriesService;
        }
        
        public async Task<GetSingleGroupByTimeResponse> Handle(GetSingleGroupByTimeRequest request, CancellationToken cancellationToken)
        {
            // Type is narrowed to byte before the enum cast, so in the default unchecked context
            // only its low eight bits remain: 258 becomes 2. Keys are split on commas and then
            // URL-decoded, as in the by-hour handler.
            var result = await _categoriesService.GetByTimeAsync(
                    (Oblatix.CyveTor.Shared.Reporting.ReportGroupType)(byte)request.Type,
                    request.GroupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray(),
                    request.From,
                    request.To,
                    request.TeamId,
                    request.UserIds,
                    request.GroupByUnit,
                    request.DaysOfWeek,
                    request.HoursOfDay,
                    cancellationToken
            ).ConfigureAwait(false);

            return new GetSingleGroupByTimeResponse(
                result.Select(SingleGroupByTimeUsageModel.FromGroupByTimeReportResult).ToArray()
            );
        }
    }
}
