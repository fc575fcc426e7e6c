/*
 * Clears the stored deployment content in the global settings scope, after checking that the
 * caller may perform the setup operation, and commits the change.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.ReadWrite)]
public record ResetDeploymentFileSettingsToDefaultsRequest : IRequest<Unit>;

public class ResetDeploymentFileSettingsToDefaultsRequestHandler : IRequestHandler<ResetDeploymentFileSettingsToDefaultsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public ResetDeploymentFileSettingsToDefaultsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(ResetDeploymentFileSettingsToDefaultsRequest request, CancellationToken cancellationToken)
    {
        // The authorization check comes before the updater is opened, so a caller without
        // permission never reads or changes settings.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);


        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        // Passing null removes the whole deployment content, including any data folder path saved
        // by the data folder handler, rather than resetting single fields.
        updater.SetDeploymentContent(null);

        await updater.CommitAsync(cancellationToken);

        return Unit.Value;
    }
}
