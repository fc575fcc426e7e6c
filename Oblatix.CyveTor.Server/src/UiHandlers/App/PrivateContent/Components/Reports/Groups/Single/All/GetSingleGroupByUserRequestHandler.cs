/*
 * Answers that request by asking the categories service for per-user usage of the requested
 * groups, then reshaping each returned row into the client-facing model for the response.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
// ReSharper disable UnusedMember.Global

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public class GetSingleGroupByUserRequestHandler(CategoriesService categoriesService)
	: IRequestHandler<GetSingleGroupByUserRequest, GetSingleGroupByUserResponse>
{
	public async Task<GetSingleGroupByUserResponse> Handle(GetSingleGroupByUserRequest request, CancellationToken cancellationToken)
	{
		// The integer Type is cast straight to ReportGroupType; keys are split on literal commas
		// before each is decoded, and an empty GroupKeys string yields one empty key.
		var queries = await categoriesService.GetByGroupsAsync((ReportGroupType)request.Type,
			[.. request.GroupKeys.Split(',').Select(QueryStringHelper.UrlDecode)],
			request.MaxResultCount, request.From, request.To, request.TeamId, request.UserIds, request.GroupByUnit, request.DaysOfWeek,
					request.HoursOfDay, cancellationToken).ConfigureAwait(false);

		// Each TopGroupUserViewModel becomes one response row, keeping the service's order.
		return new GetSingleGroupByUserResponse(queries.Select(SingleGroupByUserUsageModel.FromTopGroupUserViewModel).ToArray());
	}
}
