/*
 * Adds PathBaseHandlingMiddleware to the pipeline only when the web.pathBaseSegmentCount setting
 * is positive. With zero or a negative count, the builder is returned unchanged and no path
 * splitting happens.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Builder;

namespace Oblatix.CyveTor.Server.PathBaseHandling;

public static class PathBaseHandlingAppBuilderExtensions
{
    public static IApplicationBuilder UsePathBaseHandling(this IApplicationBuilder appBuilder,
        IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        var pathBaseSegmentCount = appSettingsSnapshot.Get<int>("web.pathBaseSegmentCount");

        if (pathBaseSegmentCount <= 0)
        {
            return appBuilder;
        }

        return appBuilder.UseMiddleware<PathBaseHandlingMiddleware>();
    }
}
