/*
 * Action selector that matches an action only when the version from GetApiVersionOrDefault equals
 * the attribute's number, so a request that names no version matches actions marked 3.
 */
using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class ApiVersionAttribute : ActionMethodSelectorAttribute
    {
        public int ApiVersion { get; }

        public ApiVersionAttribute(int apiVersion)
        {
            ApiVersion = apiVersion;
        }

        public override bool IsValidForRequest(Microsoft.AspNetCore.Routing.RouteContext routeContext, Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor action)
        {
            return ApiVersion == routeContext.HttpContext.Request.GetApiVersionOrDefault();
        }
    }
}
