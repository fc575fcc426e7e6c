/*
 * Answers a UI request for one year's annual leave summary by fetching per-user data from the
 * leave controller service and mapping each row into UI models. The handler keeps only that
 * service, supplied through its constructor. Each result row becomes one item carrying the user,
 * the leave days per leave type, the remaining annual leave and the total leave days, in the order
 * the service returns them.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

[UiRequest(UiRequestAccess.HasAccessToAPI)]
public record GetAnnualLeaveSummaryRequest(int Year) : IRequest<GetAnnualLeaveSummaryResponse>;

public record GetAnnualLeaveSummaryResponse(AnnualLeaveSummaryItemModel[] Items);

public record AnnualLeaveSummaryItemModel(LeaveUserModel User, LeaveDaysModel[] LeaveDays, AnnualLeaveRemainingModel AnnualLeaveRemaining, decimal TotalLeaveDays);

public class GetAnnualLeaveSummaryRequestHandler : IRequestHandler<GetAnnualLeaveSummaryRequest, GetAnnualLeaveSummaryResponse>
{
	private readonly Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.LeaveControllerService _leaveControllerService;

	public
		GetAnnualLeaveSummaryRequestHandler(Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.LeaveControllerService
			leaveControllerService)
	{
		_leaveControllerService = leaveControllerService;
	}

	public
		async Task<GetAnnualLeaveSummaryResponse>
		Handle(GetAnnualLeaveSummaryRequest request, CancellationToken cancellationToken)
	{
		// ConfigureAwait(false) lets the mapping below continue without resuming on the captured
		// context.
		var result = await _leaveControllerService.GetLeaveSummaryDataAsync( request.Year, cancellationToken ).ConfigureAwait( false );

		// ToArray is called at both levels, so the response holds fixed arrays rather than
		// deferred queries over the service result.
		return new GetAnnualLeaveSummaryResponse( result.Select( s => new AnnualLeaveSummaryItemModel( LeaveUserModel.Create( s.User ), s.LeaveTypeWithDays.Select( LeaveDaysModel.Create ).ToArray(), AnnualLeaveRemainingModel.Create( s.AnnualLeaveRemaining ), s.TotalLeaveDays ) ).ToArray() );
	}
}
