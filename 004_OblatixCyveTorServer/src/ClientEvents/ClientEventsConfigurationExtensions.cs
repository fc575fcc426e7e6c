/*
 * Maps ClientEventHub at its client-events endpoint through UseEndpoints, so routing must already
 * be set up in the pipeline.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.CyveTor.Server.ClientEvents
{
    public static class ClientEventsConfigurationExtensions
    {
        public static IApplicationBuilder UseClientEvents(this IApplicationBuilder app)
        {
            return app.UseEndpoints(e => 
            {
                e.MapHub<ClientEventHub>(ClientEventHub.ClientEventsEndpoint);
            });
        }
    }
}
