/*
 * Rewrites an empty or root path to /api when the request counts as an API call, then passes it
 * on, so later components see the new path.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ApiHomeMiddleware(RequestDelegate next)
{
    public Task Invoke(HttpContext context)
    {
        if (string.IsNullOrEmpty(context.Request.Path) || context.Request.Path == "/")
        {
            if (context.Request.IsApiRequest())
            {
                context.Request.Path = "/api";
            }
        }
        return next.Invoke(context);
    }
}
