/*
 * Answers a logged-in UI request with the number of leaves whose LeaveTypeId equals the requested
 * Id. It loads every leave through LeaveService and counts the matches in memory. An Id with no
 * leaves, or one that names no leave type, yields a count of zero.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.LoggedIn)]
public record ConfirmDeleteLeavesForLeaveTypeRequest(int Id) : IRequest<ConfirmDeleteLeavesForLeaveTypeResponse>;

public record ConfirmDeleteLeavesForLeaveTypeResponse(int LeaveCount);

public class ConfirmDeleteLeavesForLeaveTypeRequestHandler : IRequestHandler<ConfirmDeleteLeavesForLeaveTypeRequest,
    ConfirmDeleteLeavesForLeaveTypeResponse>
{
    private readonly LeaveService _leaveService;

    public ConfirmDeleteLeavesForLeaveTypeRequestHandler(LeaveService leaveService)
    {
        _leaveService = leaveService;
    }

    public async Task<ConfirmDeleteLeavesForLeaveTypeResponse> Handle(
        ConfirmDeleteLeavesForLeaveTypeRequest request,
        CancellationToken cancellationToken)
    {
        var allLeaves = await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Counting runs over the full leave list, so its cost grows with the total number of
        // leaves and not with this type's share.
        var leavesForLeaveType = allLeaves.Count(x => x.LeaveTypeId == request.Id);
        return new ConfirmDeleteLeavesForLeaveTypeResponse(leavesForLeaveType);
    }
}
