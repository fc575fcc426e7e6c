/*
 * Saves the data folder choice into the global deployment content. It reads the current content
 * through an updater, sets only the data directory path, writes the content back and commits.
 * Other deployment fields are kept.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.ReadWrite)]
public record SaveDeploymentFileDataFolderPathSettingsRequest(string DataFolderOption, string DataFolder) : IRequest<Unit>;

public class SaveDeploymentFileDataFolderPathSettingsRequestHandler : IRequestHandler<SaveDeploymentFileDataFolderPathSettingsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public SaveDeploymentFileDataFolderPathSettingsRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    public async Task<Unit> Handle(SaveDeploymentFileDataFolderPathSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);


        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        // When no deployment content or paths object exists yet, empty ones are created. DataDir
        // takes the request's folder only when the option is exactly "custom"; any other option,
        // for example "default", stores null.
        var deploymentContent = updater.GetDeploymentContent() ?? new();

        (deploymentContent.Paths ??= new()).DataDir = request.DataFolderOption == "custom" ? request.DataFolder : null;

        // The modified object is written back explicitly, since changing it alone is not shown to
        // persist anything before the commit.
        updater.SetDeploymentContent(deploymentContent);

        await updater.CommitAsync(cancellationToken);

        return Unit.Value;
    }
}
