/*
 * Saves the user that the deployment file tells clients to connect as. Through the global-scope
 * settings updater it loads the deployment content, or starts a new one, then sets or clears the
 * server username and credential. It runs the client-settings transform over the result, stores it
 * and commits. For the "CyveTor" authentication type the stored credential is the matching user's
 * access token, not a typed password.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Deployment;

[UiRequest(UiRequestAccess.UnityWebBrowser)]
public record SaveDeploymentFileDataUserSettingsRequest(
    bool SendAsFollowingUser,
    string ClientUsername,
    string ClientPassword,
    bool UpdateClientPassword) : IRequest<Unit>;

public class SaveDeploymentFileDataUserSettingsRequestHandler : IRequestHandler<SaveDeploymentFileDataUserSettingsRequest, Unit>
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

    public async Task<Unit> Handle(SaveDeploymentFileDataUserSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // The updater is disposed when the method ends; the changes are written by the CommitAsync
        // call near the end.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        var deploymentFile = updater.GetDeploymentContent() ?? new DeploymentFileDto();
        // Ensures that a Server section exists, so the assignments below never dereference null.
        deploymentFile.Server ??= new();

        if (request.SendAsFollowingUser)
        {
            // Trim strips surrounding whitespace, so " admin " is saved and looked up as "admin";
            // a null ClientUsername would throw here.
            var newUsername = request.ClientUsername.Trim();

            deploymentFile.Server.Username = newUsername;

            // With "CyveTor" authentication the client signs in with the user's access token,
            // not the typed password. If no matching user exists the token becomes null.
            if (updater.GetAuthenticationType() == "CyveTor")
            {
                // Only users without a LockSecret count; SingleOrDefault gives null when none
                // match but throws if two unlocked users match.
                var user = (await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", newUsername),
                    cancellationToken).ConfigureAwait(false)).SingleOrDefault(x => x.LockSecret is null);

                deploymentFile.Server.AccessToken = user?.Token;
            }
            else if (request.UpdateClientPassword)
            {
                deploymentFile.Server.Password = request.ClientPassword;
            }
        }
        else
        {
            // Clearing sets empty strings rather than null. Any stored access token is removed as
            // well.
            deploymentFile.Server.Username = string.Empty;
            deploymentFile.Server.Password = string.Empty;
            deploymentFile.Server.AccessToken = null;
        }

        // The transform runs on every save, including when the credentials are cleared, before the
        // content is stored.
        ClientSettingsTransformer.TransformJson(deploymentFile);

        updater.SetDeploymentContent(deploymentFile);

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
