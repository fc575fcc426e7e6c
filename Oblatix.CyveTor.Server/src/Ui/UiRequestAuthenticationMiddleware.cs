/*
 * Runs ahead of the UI requests controller's Post action. When route values show that action is
 * being called, it looks up the named request type and authenticates the HTTP context with the
 * default authorization policy, unless the type is marked anonymous. The outcome is not checked
 * here. Every request, matched or not, is passed on to the next component, and access decisions
 * are left to the controller.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var uiRequestName = GetUiRequestName(context.GetRouteData());
        if (uiRequestName != null) await AuthenticateUiRequestAsync(context, uiRequestName);

        await _next.Invoke(context);
    }

    private static string GetUiRequestName(RouteData routeData)
    {
        // Route values exist only once routing has matched the request, so without routing having
        // run first this yields null and authentication is skipped.
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post" &&
            routeData.Values["requestName"] is string requestName) return requestName;

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>();

        if (uiRequestAttribute != null && uiRequestAttribute.Access != UiRequestAccess.Anonymous)
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var defaultAuthorizationPolicy = await policyProvider.GetDefaultPolicyAsync();

            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            await policyEvaluator.AuthenticateAsync(defaultAuthorizationPolicy, context);
        }
    }
}
