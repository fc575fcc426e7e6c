/*
 * Middleware that moves the configured number of leading path segments of each request from
 * Request.Path into Request.PathBase, then calls the next component.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.PathBaseHandling;

public class PathBaseHandlingMiddleware
{
    private readonly RequestDelegate _next;
    /// <summary>
    /// Read once in the constructor, and every request handled by this instance reuses the value.
    /// </summary>
    private int _pathBaseSegmentCount;

    public PathBaseHandlingMiddleware(RequestDelegate next,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ILogger<PathBaseHandlingMiddleware> logger)
    {
        _next = next;
        _pathBaseSegmentCount = appSettingsSnapshot.Get<int>("web.pathBaseSegmentCount");

        logger.LogInformation($"Path base segment count: {_pathBaseSegmentCount}");
    }

    public Task Invoke(HttpContext context)
    {
        var (pathBase, path) = PathBaseHelper.SplitIntoPathBaseAndPath(context.Request.Path.Value, _pathBaseSegmentCount);

        // Any earlier PathBase is overwritten rather than extended.
        context.Request.PathBase = new PathString(pathBase);
        context.Request.Path = new PathString(path);

        return _next.Invoke(context);
    }
}
