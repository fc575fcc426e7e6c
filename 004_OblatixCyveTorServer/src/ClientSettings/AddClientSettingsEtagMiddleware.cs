/*
 * For authenticated requests whose Accept header is exactly the v3 vendor JSON type, adds a
 * response header with the ETag of the client settings cached for that user. All other requests
 * pass through unchanged.
 */
using System;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ClientSettings;

public class AddClientSettingsEtagMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IClientSettingsCache _clientSettingsCache;

    public AddClientSettingsEtagMiddleware(RequestDelegate next, IClientSettingsCache clientSettingsCache)
    {
        _next = next;
        _clientSettingsCache = clientSettingsCache;
    }

    public async Task Invoke(HttpContext context, IUserAccessor userAccessor)
    {
        if (userAccessor.HasValue)
        {
            var acceptedType = context.Request.Headers["Accept"];

            if (acceptedType.Equals("application/vnd.cyvetor.v3+json"))
            {
                // Set before calling the next middleware, because response headers can no longer
                // be changed once the body has started.
                context.Response.Headers["CyveTor-Env-ClientSettings-ETag"] =
                    _clientSettingsCache.Get(userAccessor.User.UserId).Etag;
            }
        }

        await _next(context);
    }
}
