/*
 * Saves the server URL written into the deployment file. After the CreateSetup permission check it
 * opens the global-scope settings updater and loads the deployment content or starts a new one. It
 * then ensures that a Server section exists, overwrites only its Url and commits, so the other
 * Server fields keep their stored values.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.UnityWebBrowser)]
public record SaveDeploymentFileServerUrlRequest(string ServerUrl) : IRequest<Unit>;

public class SaveDeploymentFileServerUrlRequestHandler : IRequestHandler<SaveDeploymentFileServerUrlRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public SaveDeploymentFileServerUrlRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor,
                                                     GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(SaveDeploymentFileServerUrlRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        var deploymentFile = updater.GetDeploymentContent() ?? new DeploymentFileDto();

        deploymentFile.Server ??= new();
        // The URL is stored as given, with no trimming, unlike the username in the user-settings
        // handler.
        deploymentFile.Server.Url = request.ServerUrl;

        // Unlike the user-settings save, no ClientSettingsTransformer pass runs before the content
        // is stored.
        updater.SetDeploymentContent(deploymentFile);

        await updater.CommitAsync(cancellationToken);

        return Unit.Value;
    }
}
