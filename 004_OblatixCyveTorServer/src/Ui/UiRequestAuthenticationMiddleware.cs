/*
 * Authenticates requests that are routed to the UiRequests controller's Post action. The
 * requestName route value is resolved through RequestTypeCache. When that type's
 * UiRequestAttribute is present and its access is not Anonymous, the default authorization policy
 * is authenticated through IPolicyEvaluator. The middleware only populates the caller's identity
 * and never rejects a request: every request continues to the next middleware.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Ui
{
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
            if (uiRequestName != null)
            {
                await AuthenticateUiRequestAsync(context, uiRequestName);
            }

            await _next(context);
        }

        private static string GetUiRequestName(RouteData routeData)
        {
            // Both values are compared with ordinal, case-sensitive string equality. Any other
            // route, or a request with no route values, yields null, and no authentication runs.
            if (routeData.Values["controller"] as string != "UiRequests" || routeData.Values["action"] as string != "Post")
            {
                return null;
            }

            var requestName = routeData.Values["requestName"] as string;
            if (requestName != null)
            {
                return requestName;
            }

            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);
            var uiRequest = requestType?.GetCustomAttribute<UiRequestAttribute>();
            // Request names that are unknown, and types without the attribute, are handled like
            // anonymous ones, so nothing is authenticated for them.
            if (uiRequest == null || uiRequest.Access == UiRequestAccess.Anonymous)
            {
                return;
            }

            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var policy = await policyProvider.GetDefaultPolicyAsync();

            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            // The authentication result is discarded here; its effect is whatever the evaluator
            // sets on the context's user.
            await policyEvaluator.AuthenticateAsync(policy, context);
        }
    }
}
