/*
 * Checks, before each controller action runs, that the caller's token grants every operation the
 * controller's namespace requires, and sets a forbid result on the first one that is missing.
 * Requests for anything that is not a controller action pass unchecked. Controllers whose own
 * route template is "privateapi" or starts with "privateapi/" also pass unchecked. The required
 * operations come only from the controller's full type name: public website controllers need none,
 * API controllers need API access, and all other controllers need UI access. Reports controllers
 * need reports access on top of UI access.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Controllers
{
    public class ControllerAuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (context.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
            {
                return;
            }

            // Passing false means only a Route attribute declared on the controller class itself
            // counts; one inherited from a base class is not looked at.
            var routeAttribute = controllerActionDescriptor.ControllerTypeInfo.GetCustomAttribute<RouteAttribute>(false);
            if (routeAttribute != null && (routeAttribute.Template == "privateapi" || routeAttribute.Template.StartsWith("privateapi/")))
            {
                return;
            }

            var authenticationTokenAccessor = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();
            var requiredOperations = GetRequiredOperations(controllerActionDescriptor.ControllerTypeInfo.FullName);
            // With no required operations, as for public website controllers, the loop does
            // nothing and the request goes on.
            foreach (var operation in requiredOperations)
            {
                if (!authenticationTokenAccessor.Token.IsAuthorized(operation))
                {
                    context.Result = new ForbidResult();
                    return;
                }
            }
        }

        /// <summary>
        /// Operations are yielded lazily and in order. For example,
        /// "Oblatix.CyveTor.Server.Controllers.WebSite.Reports.X" yields UiAccess and then
        /// UiReportsAccess, and "...Controllers.Api.X" yields only ApiAccess.
        /// </summary>
        private IEnumerable<Operation> GetRequiredOperations(string controllerName)
        {
            if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Public."))
            {
                yield break;
            }

            if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.Api."))
            {
                yield return Operation.ApiAccess;
            }
            else
            {
                yield return Operation.UiAccess;
            }

            if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Reports."))
            {
                yield return Operation.UiReportsAccess;
            }
        }
    }
}
