/*
 * Answers whether the current user may approve a leave request. When the request names no user, or
 * names the current user, the answer comes from the leave service's check on skipping approval.
 * For any other user, it is true when the authorization token grants the edit-leave operation on
 * at least one resource key.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;



namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;



public record GetCanCurrentUserApproveLeaveResponse( bool CanCurrentUserApproveLeave );

public class GetCanCurrentUserApproveLeaveRequestHandler(
    IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, LeaveService leaveService ) : IRequestHandler<GetCanCurrentUserApproveLeaveRequest, GetCanCurrentUserApproveLeaveResponse>
{
    public async Task<GetCanCurrentUserApproveLeaveResponse> Handle( GetCanCurrentUserApproveLeaveRequest request, CancellationToken cancellationToken )
    {
        // A null LeaveUserId counts as the current user's own leave, so it takes the skip-approval
        // path.
        var canCurrentUserApproveLeave = request.LeaveUserId == null || request.LeaveUserId == userAccessor.User.UserId
            ? await leaveService.CanCurrentUserSkipApproval().ConfigureAwait( false )
            : authorizationTokenAccessor.Token.GetAuthorizedResourceKeys( Operation.EditLeave ).Any();

        return new GetCanCurrentUserApproveLeaveResponse( canCurrentUserApproveLeave );
    }
}
