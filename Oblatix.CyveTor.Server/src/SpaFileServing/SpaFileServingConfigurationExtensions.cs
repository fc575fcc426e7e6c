/*
 * Routes the SPA default page through SpaFileProvider rooted at the given folder, so index.html
 * carries the request's path base. Returns the options for chaining.
 */
using Microsoft.AspNetCore.SpaServices;

namespace Oblatix.CyveTor.Server.SpaFileServing;

public static class SpaFileServingConfigurationExtensions
{
    public static SpaOptions ConfigureSpaFileServing(this SpaOptions options,
        IHttpContextAccessor httpContextAccessor, string root)
    {
        options.DefaultPageStaticFileOptions = new()
        {
            FileProvider = new SpaFileProvider(root, httpContextAccessor)
        };

        return options;
    }
}
