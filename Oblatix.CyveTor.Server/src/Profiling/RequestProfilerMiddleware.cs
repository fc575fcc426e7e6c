/*
 * Middleware that opens a new profiler task for each HTTP request. It records the method and
 * encoded URL before calling the next delegate and the status code after it returns. An exception
 * is logged to the profiler and then rethrown.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.CyveTor.Server.Profiling;

public class RequestProfilerMiddleware
{
    private readonly RequestDelegate _next;

    public RequestProfilerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        using var _1 = Shared.Profiling.Profiler.NewTask(nameof(HttpRequest));

        try
        {
            Shared.Profiling.Profiler.Info(nameof(context.Request.Method), context.Request.Method);
            Shared.Profiling.Profiler.Info("Url", context.Request.GetEncodedUrl());

            await _next.Invoke(context);

            Shared.Profiling.Profiler.Info(nameof(context.Response.StatusCode), context.Response.StatusCode.ToString());
        }
        catch (Exception exception)
        {
            Shared.Profiling.Profiler.Error(exception, "Error");
            // A bare throw keeps the original stack trace for outer handlers; on this path no
            // status code is recorded.
            throw;
        }
    }
}
