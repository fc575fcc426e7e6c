/*
 * Saves the data folder choice into the deployment content held in the global-scope app settings.
 * After the CreateSetup check, the handler reads the stored content or starts a new one. It sets
 * only Paths.DataDir, writes the content back and commits, so other sections read from the updater
 * are kept as they were.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.Public)]
public record SaveDeploymentFileDataFolderPathSettingsRequest(
    string DataFolderOption,
    string DataFolder
) : IRequest<Unit>;

public class SaveDeploymentFileDataFolderPathSettingsRequestHandler :
    IRequestHandler<SaveDeploymentFileDataFolderPathSettingsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public SaveDeploymentFileDataFolderPathSettingsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(SaveDeploymentFileDataFolderPathSettingsRequest request,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        // Without stored content a new DTO is used, so this save also works when no deployment
        // setting has been stored yet.
        var deploymentFile = updater.GetDeploymentContent() ??
                             new DeploymentFileDto();

        deploymentFile.Paths ??= new ClientSettings.Dto.ClientSettingsPathsDto();
        // Only the option value "custom" keeps the typed folder; for example, option "default"
        // with folder "/data" stores null, so no data directory is written.
        deploymentFile.Paths.DataDir = request.DataFolderOption == "custom" ? request.DataFolder : null;

        updater.SetDeploymentContent(deploymentFile);
        await updater.CommitAsync(cancellationToken);
        return Unit.Value;
    }
}
