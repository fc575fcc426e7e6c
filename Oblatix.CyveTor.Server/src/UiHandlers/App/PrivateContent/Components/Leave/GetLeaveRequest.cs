/*
 * Serves a private-only UI request for one leave entry: the handler loads the entry and its user
 * by id through LeaveControllerService, converts the result with LeaveModel.Create, and wraps it
 * in a GetLeaveResponse.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

[UiRequest(UiRequestAccess.PrivateOnly)]
public record GetLeaveRequest(int LeaveId) : IRequest<GetLeaveResponse>;

public record GetLeaveResponse(LeaveModel Leave);

public class GetLeaveRequestHandler : IRequestHandler<GetLeaveRequest, GetLeaveResponse>
{
    private readonly LeaveControllerService _leaveControllerService;

    public GetLeaveRequestHandler(LeaveControllerService leaveControllerService)
    {
        _leaveControllerService = leaveControllerService;
    }

    public async Task<GetLeaveResponse> Handle(GetLeaveRequest request, CancellationToken cancellationToken)
    {
        var leaveWithUser = await _leaveControllerService.GetWithUserAsync(request.LeaveId, cancellationToken).ConfigureAwait(false);

        // The conversion happens here, so the response carries the UI model rather than the
        // service's own type.
        return new GetLeaveResponse(LeaveModel.Create(leaveWithUser));
    }
}
