/*
 * Restricts an action to requests whose resolved API version equals the given number. Requests
 * naming no version resolve to 3, and versions outside the supported range are not filtered here.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ApiVersionAttribute : ActionMethodSelectorAttribute
{
    public int ApiVersion { get; }

    public ApiVersionAttribute(int apiVersion)
    {
        this.ApiVersion = apiVersion;
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        return ApiVersion == routeContext.HttpContext.Request.GetApiVersionOrDefault();
    }
}
