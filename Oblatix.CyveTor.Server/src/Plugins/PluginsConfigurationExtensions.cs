/*
 * Adds static-file middleware backed by the singleton PluginFileProvider, with
 * ServeUnknownFileTypes so files are served even when their extension has no known content type.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Plugins;

public static class PluginsConfigurationExtensions
{
    public static IApplicationBuilder UsePluginStaticFiles(this IApplicationBuilder app)
    {
        return app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = app.ApplicationServices.GetService<PluginFileProvider>(),
            ServeUnknownFileTypes = true
        });
    }
}
