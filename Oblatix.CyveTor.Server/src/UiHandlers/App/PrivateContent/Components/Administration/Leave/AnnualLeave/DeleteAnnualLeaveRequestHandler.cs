/*
 * Handles an admin request to delete one annual leave record by its id, passing the id straight to
 * the annual leave database and returning Unit.Value because the caller gets no result back.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public class DeleteAnnualLeaveRequestHandler : IRequestHandler<DeleteAnnualLeaveRequest, Unit>
{
    private readonly AnnualLeaveDatabase _allowedLeaveDaysDatabase;

    public DeleteAnnualLeaveRequestHandler(AnnualLeaveDatabase allowedLeaveDaysDatabase)
    {
        _allowedLeaveDaysDatabase = allowedLeaveDaysDatabase;
    }

    public async Task<Unit> Handle(DeleteAnnualLeaveRequest request, CancellationToken cancellationToken)
    {
        // The delete is given CancellationToken.None rather than the handler's token, so
        // cancelling the request does not stop it.
        await _allowedLeaveDaysDatabase.DeleteAsync(request.Id, CancellationToken.None).ConfigureAwait(false);

        return Unit.Value;
    }
}
