/*
 * Rejects requests whose Min-Server-Version header names a version above this server's with status
 * 412 and a short text body, without calling the rest of the pipeline.
 */
using System.Net;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ServerVersioning;

public class MinServerVersionCheckMiddleware
{
    private readonly RequestDelegate _next;

    public MinServerVersionCheckMiddleware(RequestDelegate next) 
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var version = context.Request.Headers["Min-Server-Version"];
        // A missing or empty header passes. Against a running 2.3.0, "2.1" passes while "3.0"
        // fails.
        if (string.IsNullOrEmpty(version) ||
            SystemInfo.Current.ApplicationVersion >= new Version(version))
        {
            await _next.Invoke(context);
        }
        else
        {
            context.Response.StatusCode = (int)HttpStatusCode.PreconditionFailed;
            await context.Response.WriteAsync("Precondition failed: Min-Server-Version");
        }
    }
}
