/*
 * Clears the deployment file content stored in the global-scope app settings, after checking that
 * the caller may perform the CreateSetup operation. The updater is obtained, changed and committed
 * in that order, and it is disposed when Handle returns.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.Public)]
public record ResetDeploymentFileSettingsToDefaultsRequest : IRequest<Unit>;

public class ResetDeploymentFileSettingsToDefaultsRequestHandler :
    IRequestHandler<ResetDeploymentFileSettingsToDefaultsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public ResetDeploymentFileSettingsToDefaultsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(ResetDeploymentFileSettingsToDefaultsRequest request,
        CancellationToken cancellationToken)
    {
        // The check runs before any settings are opened, so a caller who is refused leaves the
        // stored deployment content untouched.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // Passing null removes the whole deployment content, so the other deployment handlers next
        // start again from a new DeploymentFileDto.
        updater.SetDeploymentContent(null);
        await updater.CommitAsync(cancellationToken);
        return Unit.Value;
    }
}
