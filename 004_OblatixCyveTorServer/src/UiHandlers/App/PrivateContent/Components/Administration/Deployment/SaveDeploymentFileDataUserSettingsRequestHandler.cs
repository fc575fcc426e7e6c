/*
 * Saves the user that the deployment content's server section names, inside the global-scope app
 * settings. After the CreateSetup check, it loads the stored content or a new one and fills the
 * Server section from the request. It then validates the content with
 * EnsureClientSettingsAreValid, stores it back and commits. For the "CyveTor" authentication type
 * it stores that user's token from the user database instead of a password.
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
public record SaveDeploymentFileDataUserSettingsRequest(
    bool SendAsFollowingUser,
    string? ClientUsername,
    string? ClientPassword,
    bool UpdateClientPassword
) : IRequest<Unit>;

public class SaveDeploymentFileDataUserSettingsRequestHandler :
    IRequestHandler<SaveDeploymentFileDataUserSettingsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;

    public SaveDeploymentFileDataUserSettingsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
    }

    public async Task<Unit> Handle(SaveDeploymentFileDataUserSettingsRequest request,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        var deploymentFile =
            updater.GetDeploymentContent() ??
            new DeploymentFileDto();

        deploymentFile.Server ??= new ClientSettings.Dto.ClientSettingsServerDto();

        // When SendAsFollowingUser is true, ClientUsername must be non-null; it is trimmed, so "
        // alice " is stored as "alice".
        if (request.SendAsFollowingUser)
        {
            var username = request.ClientUsername!.Trim();
            deploymentFile.Server.Username = username;


            // The matching user record without a LockSecret supplies the token. No match gives a
            // null token, and more than one match makes SingleOrDefault throw. The password is
            // left unchanged in this branch.
            if (updater.GetAuthenticationType() == "CyveTor")
            {
                deploymentFile.Server.AccessToken = (await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", username), cancellationToken)
                    .ConfigureAwait(false)).SingleOrDefault(a => a.LockSecret == null)?.Token;
            }
            else if (request.UpdateClientPassword)
            {
                // The password is replaced only when UpdateClientPassword is set, so a form left
                // unchanged keeps the stored password.
                deploymentFile.Server.Password = request.ClientPassword;
            }
        }
        else
        {
            // Turning the option off blanks both username and password; an access token that is
            // already stored is not cleared here.
            deploymentFile.Server.Username = string.Empty;
            deploymentFile.Server.Password = string.Empty;
        }

        deploymentFile.EnsureClientSettingsAreValid();

        updater.SetDeploymentContent(deploymentFile);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
