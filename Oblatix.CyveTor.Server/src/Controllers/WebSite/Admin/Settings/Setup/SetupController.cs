/*
 * Backs the admin client-setup pages. It returns the stored deployment content, checks the client
 * account given for deployment, and serves the deployment file as a JSON download. Every action
 * first runs the CreateSetup authorization check and reads a fresh global settings snapshot.
 * Accounts are checked against the user database when the authentication type is CyveTor, and by
 * Windows credential validation otherwise.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.DirectoryServices.AccountManagement;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    GlobalAppSettings globalAppSettings,
    IUserDatabase userDatabase,
    ILogger<SetupController> logger)
    : Controller
{
    [HttpGet]
    [Route("")]
    [Authorize]
    public DeploymentFileDto Get()
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var appSettings = globalAppSettings.GetSnapshot();

        var deployment = appSettings.GetDeploymentContent();

        // The content passes through TransformBackJson(true) before it is returned; CheckUser
        // calls the same method with false.
        deployment.TransformBackJson(true);

        return deployment;
    }

    [HttpGet]
    [Route("checkUser")]
    [Authorize]
    public async Task<object /* ClientValidStatus */> CheckUser(string clientUsername,
        string clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // Any exception during the check is logged and reported as Invalid instead of failing the
        // request.
        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var appSettings = globalAppSettings.GetSnapshot();

            if (appSettings.AuthenticationType() == "CyveTor")
            {
                // The username is lowercased before the lookup, so "Alice" is queried as "alice".
                var userInAuthDatabase = await userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor",
                        clientUsername.ToLower()), cancellationToken);

                if (userInAuthDatabase.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // A user with a LockSecret counts as disabled, so matches with none unlocked give
                // UserDisabled. More than one unlocked match makes SingleOrDefault throw, which
                // the catch turns into Invalid.
                var user = userInAuthDatabase.SingleOrDefault(x => x.LockSecret == null);

                return user == null
                    ? ClientValidStatus.UserDisabled
                    : ClientValidStatus.Ok;
            }
            else
            {
                var credentials = clientUsername.Split(@"\");

                if (credentials.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // When the admin is not changing the password, the one already saved in the
                // deployment content is validated instead of the submitted one.
                if (!updateClientPassword)
                {
                    var savedClientSettings = appSettings.GetDeploymentContent();
                    savedClientSettings.TransformBackJson(false);

                    clientPassword = savedClientSettings?.Server?.Password;
                }

                var credentialsAreValid = CheckWindowsUser(credentials[0], credentials[1], clientPassword);

                return credentialsAreValid ? ClientValidStatus.Ok : ClientValidStatus.WrongUsernameOrPassword;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string password)
    {
        // A domain equal to this machine's name, in any case, validates against local accounts;
        // any other value is treated as a domain.
        var ctxType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var ctx = new PrincipalContext(ctxType, domain);
            return ctx.ValidateCredentials(username, password);
        }
        catch (Exception ex)
        {
            // Errors from the principal context are logged and return false, which CheckUser
            // reports as WrongUsernameOrPassword.
            logger.LogError(ex, "Error checking Windows user {user}", username);
            return false;
        }
    }

    [HttpPost]
    [Route("")]
    [Authorize]
    public object Post(CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // These headers make the browser save the response as CyveTorTrackerSettings.json.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

        var appSettings = globalAppSettings.GetSnapshot();

        DeploymentFileDto file = appSettings.GetDeploymentContent() ?? new();

        file.Server ??= new();
        file.Server.Url ??= $"{Request.Scheme}://{Request.Host}";
        // Every downloaded file is marked forbid, whatever the stored content had.
        file._override = "forbid";

        // Written as indented camelCase JSON with null properties left out.
        return Json(file, new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        });
    }
}
