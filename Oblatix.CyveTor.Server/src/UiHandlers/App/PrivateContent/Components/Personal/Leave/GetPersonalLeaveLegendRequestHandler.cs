/*
 * Builds the leave legend for the signed-in user for one year. It gets the legend data from the
 * leave controller service for the user id taken from the user accessor. It then maps that data
 * into a response holding each leave type with its work days, the weekend and work-free day
 * counts, and the remaining annual leave.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Shared.Mediator;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record GetPersonalLeaveLegendResponse(
	LeaveDaysModel[] LeaveTypes,
	int WeekendsCount,
	int WorkFreeDaysCount,
	AnnualLeaveRemainingModel AnnualLeaveRemaining
	);

public class GetPersonalLeaveLegendRequestHandler : IRequestHandler<GetPersonalLeaveLegendRequest, GetPersonalLeaveLegendResponse>
{
	private readonly LeaveControllerService _leaveControllerService;
	private readonly IUserAccessor _userAccessor;

	public GetPersonalLeaveLegendRequestHandler(LeaveControllerService leaveControllerService, IUserAccessor userAccessor)
	{
		_leaveControllerService = leaveControllerService;
		_userAccessor = userAccessor;
	}

	public async Task<GetPersonalLeaveLegendResponse> Handle(GetPersonalLeaveLegendRequest request, CancellationToken cancellationToken)
	{
		// This needs a signed-in user, because the `!` only silences the compiler and a null User
		// throws here.
		var attendanceLegend = await _leaveControllerService.CreatePersonalLeaveLegendDataAsync(request.Year, _userAccessor.User!.UserId);
		// When Types is null, the `?.` makes LeaveTypes in the response null rather than an empty
		// array.
		var attendanceLegendResponse = new GetPersonalLeaveLegendResponse(attendanceLegend.Types?.Select(LeaveDaysModel.Create).ToArray(), attendanceLegend.WeekendsCount, attendanceLegend.WorkFreeDaysCount, AnnualLeaveRemainingModel.Create(attendanceLegend.AnnualLeaveRemaining));
		return attendanceLegendResponse;
	}
}
