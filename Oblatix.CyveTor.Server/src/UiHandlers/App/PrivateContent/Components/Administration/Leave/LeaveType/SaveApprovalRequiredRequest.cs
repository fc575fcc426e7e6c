/*
 * Handles the UI request that sets whether leave requires approval. It checks the
 * EditLeaveApprovalSettings permission, opens a global-scope settings updater, sets the flag and
 * commits. The updater is disposed by its using declaration when Handle returns.
 */
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.Private)]
public record SaveApprovalRequiredRequest(bool ApprovalRequired) : IRequest<Unit>;

public class SaveApprovalRequiredRequestHandler : IRequestHandler<SaveApprovalRequiredRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveApprovalRequiredRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }
    
    public async Task<Unit> Handle(SaveApprovalRequiredRequest request, CancellationToken cancellationToken)
    {
        // The permission check comes before the updater is opened.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        updater.SetLeaveApprovalRequired(request.ApprovalRequired);

        // The commit ignores the request's cancellation token, so once the flag is set, a
        // cancelled request still saves it.
        await updater.CommitAsync(CancellationToken.None);
        return Unit.Value;
    }
}
