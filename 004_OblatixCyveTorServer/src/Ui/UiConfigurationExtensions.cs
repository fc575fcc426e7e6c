/*
 * Adds the UI request authentication middleware to the pipeline; it depends on route data, so it
 * does nothing for requests that have not been routed.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
