using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// While the startup services run, API and UI API requests get 503 Service Unavailable with a
/// Retry-After header; the web app's files and serverStarting/getState, which the app polls, are
/// served as usual.
/// </summary>
public class ServerStartingMiddleware(RequestDelegate next, StartupServicesStateAccessor startupServicesStateAccessor)
{
    public const int RetryAfterSeconds = 5;

    public Task Invoke(HttpContext context)
    {
        if (startupServicesStateAccessor.State != StartupServicesState.Started &&
            (context.Request.Path.StartsWithSegments("/api") || context.Request.Path.StartsWithSegments("/ui-api")))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers[HeaderNames.RetryAfter] = RetryAfterSeconds.ToString();
            return context.Response.WriteAsync("The server is starting.");
        }

        return next(context);
    }
}
