/*
 * Returns the operations the current authorization token permits, each as camelCase text, for any
 * signed-in user.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Settings.Roles
{
    [Route("ui-api/roles")]
    public class RolesController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public RolesController(IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet()]
        [Route("getLoggedUserRoles")]
        public IEnumerable<string> GetLoggedUserRoles()
        {
            // The query is deferred and only runs when the response is serialized. Each operation
            // is turned into text with ToString and then passed through ToCamelCase.
            return _authorizationTokenAccessor.Token
                .GetAuthorizedOperations()
                .Select(x => x.ToString().ToCamelCase());
        }
    }
}
