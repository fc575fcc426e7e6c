/*
 * Serves the admin setup screen. It returns the stored deployment content, checks whether a client
 * account would authenticate, and produces that content as a downloadable JSON settings file. Each
 * action first checks the CreateSetup permission on the caller's token. The snapshot's
 * authentication type decides the path through CheckUser: CyveTor accounts are looked up in the
 * user database, while other names are checked as Windows accounts through CheckWindowsUser.
 * Errors during checks are logged and returned as a status instead of being thrown.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [HttpGet("")]
        [Authorize]
        public DeploymentFileDto Get()
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            var snapshot = _globalAppSettings.GetSnapshot();
            var fileDto = snapshot.GetDeploymentContent();
            // Get passes true here, whereas CheckUser passes false before it reads the stored
            // server password.
            fileDto.ProcessSecrets(true);
            return fileDto;
        }

        [HttpGet("checkUser")]
        [Authorize]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            if (string.IsNullOrEmpty(clientUsername)) return ClientValidStatus.Invalid;

            try
            {
                var snapshot = _globalAppSettings.GetSnapshot();
                if (snapshot.AuthenticationType() == "CyveTor")
                {
                    // The username is lowercased before lookup, so 'Alice' and 'alice' match the
                    // same stored key.
                    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", clientUsername.ToLower()), cancellationToken);
                    if (users.Length == 0) return ClientValidStatus.Invalid;

                    // Valid needs exactly one matching user with no LockSecret. If two such users
                    // exist, SingleOrDefault throws and the catch below returns Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    return user != null ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
                }

                var split = clientUsername.Split('\\');
                if (split.Length != 2) return ClientValidStatus.Invalid;

                if (!updateClientPassword)
                {
                    // Without updateClientPassword, the submitted password is ignored and the one
                    // stored in the deployment content's server section is checked instead.
                    var deple = snapshot.GetDeploymentContent();
                    deple.ProcessSecrets(false);
                    clientPassword = deple?.Server?.Password;
                }

                // A failed Windows check returns InvalidPassword, which is kept apart from Invalid
                // for a malformed or unknown name.
                return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.InvalidPassword;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [HttpPost("")]
        [Authorize]
        public object Post(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            Response.ContentType = MediaTypes.ApplicationJson;
            Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

            var snapshot = _globalAppSettings.GetSnapshot();
            var fileDto = snapshot.GetDeploymentContent() ?? new DeploymentFileDto();
            fileDto.Server ??= new ClientSettingsServerDto();
            fileDto.Server.Url ??= $"{Request.Scheme}://{Request.Host}";
            // Every downloaded file gets _override set to 'forbid'.
            fileDto._override = "forbid";
            // The JSON is written indented with camelCase names, and null properties are left out
            // rather than written as null.
            return Json(fileDto, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            });
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string user, string password)
        {
            // A domain equal to this machine's name, compared without regard to case, validates a
            // local account; any other name is treated as a domain.
            var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
            try
            {
                using var context = new PrincipalContext(contextType, domain);
                return context.ValidateCredentials(user, password);
            }
            catch (Exception exception)
            {
                // Errors such as an unreachable domain are logged and give false, which CheckUser
                // reports as InvalidPassword.
                _logger.LogError(exception, "Error checking Windows user {user}", user);
                return false;
            }
        }
    }

    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
        public bool SendAsFollowingUser { get; set; }
    }
}
