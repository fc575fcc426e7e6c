/*
 * Handles the UI request that turns the team content editor approval-skip setting on or off. The
 * handler checks the EditLeaveApprovalSettings permission on the caller's token, opens a settings
 * updater for the global scope, writes the flag and commits.
 */
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveSettings;

[UiRequest(UiRequestAccess.Private)]
public record SaveTeamContentEditorCanSkipApprovalRequest(bool Enabled) : IRequest<Unit>;

public class SaveTeamContentEditorCanSkipApprovalRequestHandler : IRequestHandler<SaveTeamContentEditorCanSkipApprovalRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveTeamContentEditorCanSkipApprovalRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }
    
    public async Task<Unit> Handle(SaveTeamContentEditorCanSkipApprovalRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        // The using declaration disposes the updater when Handle returns, after the commit.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        updater.SetTeamContentEditorCanSkipApproval(request.Enabled);

        // Committing with CancellationToken.None means a request cancelled after the flag is set
        // does not stop the write.
        await updater.CommitAsync(CancellationToken.None);
        return Unit.Value;
    }
}
