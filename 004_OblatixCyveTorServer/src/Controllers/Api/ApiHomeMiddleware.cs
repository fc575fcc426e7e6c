/*
 * Rewrites an empty or root path to /api when IsApiRequest judges the request to be an API call,
 * so later middleware and routing see /api; every other request passes through unchanged.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class ApiHomeMiddleware
    {
        private readonly RequestDelegate _next;

        public ApiHomeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext context)
        {
            if (string.IsNullOrEmpty(context.Request.Path) || context.Request.Path == "/")
            {
                if (context.Request.IsApiRequest())
                {
                    context.Request.Path = "/api";
                }
            }

            return _next(context);
        }
    }
}
