/*
 * Turns the global setting that lets users see other users' leaves on or off. The handler first
 * asserts the caller holds EditLeaveApprovalSettings. It then opens an updater for the global
 * scope, sets the flag from the request and commits.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave;

[UiRequest(UiRequestAccess.LoggedIn)]
public record SaveUserCanSeeAllLeavesSettingRequest(bool Enabled) : IRequest<Unit>;

public class SaveUserCanSeeAllLeavesSettingRequestHandler : IRequestHandler<SaveUserCanSeeAllLeavesSettingRequest,
    Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public SaveUserCanSeeAllLeavesSettingRequestHandler(GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveUserCanSeeAllLeavesSettingRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        using IGlobalAppSettingsUpdater updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.SetUsersCanSeeOtherUsersLeaves(request.Enabled);
        // The commit gets CancellationToken.None, so once the value is set, a cancelled request
        // does not abandon the save; the using declaration disposes the updater after the commit.
        await updater.CommitAsync(CancellationToken.None);
        return Unit.Value;
    }
}
