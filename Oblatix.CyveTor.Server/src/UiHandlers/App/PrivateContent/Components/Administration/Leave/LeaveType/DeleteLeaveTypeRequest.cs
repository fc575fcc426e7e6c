/*
 * Deletes a leave type along with every leave that uses it, after asserting the caller may edit
 * content. A type that does not exist is treated as already gone and returns without error. A type
 * with a SpecialType set is refused with a validation error. Matching leaves are force-deleted one
 * at a time through LeaveService before the type is removed from LeaveTypeDatabase.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.LoggedIn)]
public record DeleteLeaveTypeRequest(int Id) : IRequest<Unit>;

public class DeleteLeaveTypeRequestHandler : IRequestHandler<DeleteLeaveTypeRequest,
    Unit>
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly LeaveService _leaveService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public DeleteLeaveTypeRequestHandler(LeaveTypeDatabase leaveTypeDatabase, LeaveService leaveService, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _leaveTypeDatabase = leaveTypeDatabase;
        _leaveService = leaveService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(DeleteLeaveTypeRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);

        var leaveType = await _leaveTypeDatabase.GetAsync(request.Id, cancellationToken).ConfigureAwait(false);
        if (leaveType is null)
        {
            return Unit.Value;
        }

        if (leaveType.SpecialType is not null)
        {
            throw new OperationValidationException($"Cannot delete leave type {request.Id}");
        }

        var leaves = await _leaveService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The matching ids are copied into an array before any deletion starts, so the set of
        // leaves to remove is fixed up front.
        int[] leaveIdsToAction = leaves.Where(x => x.LeaveTypeId == request.Id).Select(l => l.Id).ToArray();

        foreach (int leaveId in leaveIdsToAction)
        {
            await _leaveService.ForceDeleteAsync(leaveId, cancellationToken).ConfigureAwait(false);
        }

        // The type goes last, so if a leave deletion throws partway, the type still exists for the
        // leaves that remain.
        await _leaveTypeDatabase.DeleteAsync(request.Id, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
