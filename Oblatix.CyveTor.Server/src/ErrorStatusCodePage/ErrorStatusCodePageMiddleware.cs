/*
 * Replaces empty error responses with a generic HTML page. It lets the rest of the pipeline run
 * first and looks at the response only afterwards. If nothing has written to the response yet and
 * the status is 400 to 599, it writes the embedded error page with status 500 in place of the
 * original status. A 404 for a JavaScript request is left as it is.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ErrorStatusCodePage;

public class ErrorStatusCodePageMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;

    public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        await _next(context);

        // A response counts as written once it has started, has a Content-Length, or has a
        // Content-Type. For example, a 400 that the exception middleware gave a plain-text body
        // passes through untouched, while a bare 401 from authorization is replaced by the page.
        if (!HasResponseStarted(context.Response))
        {
            if (IsErrorStatusCode(context.Response))
            {
                if (context.Response.StatusCode == StatusCodes.Status404NotFound
                    && context.Request.IsJavascriptRequest())
                {
                    // Do not return an error page with status 404 for javascript requests because then index.js is loaded again, causing the browser to loop.
                    // The server.js (axios interceptor) will then handle this error by displaying an error.
                    return;
                }

                await context.WriteResultAsync(
                    new ContentResult()
                    {
                        Content = ErrorStatusCodePageResources.Error,
                        ContentType = "text/html",
                        StatusCode = StatusCodes.Status500InternalServerError,
                    });

                // The status logged is read after the write, so it shows the status that was
                // written.
                _logger.LogInformation("Error status {statustCode} response returned for {path}", context.Response.StatusCode, context.Request.Path);
            }
        }
    }

    private bool HasResponseStarted(HttpResponse response)
    {
        return response.HasStarted || response.ContentLength != null || !string.IsNullOrEmpty(response.ContentType);
    }

    /// <summary>
    /// The upper bound is exclusive, so 599 counts as an error and 600 does not.
    /// </summary>
    private bool IsErrorStatusCode(HttpResponse response)
    {
        return response.StatusCode >= 400 && response.StatusCode < 600;
    }
}
