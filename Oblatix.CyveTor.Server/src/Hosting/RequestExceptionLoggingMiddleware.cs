/*
 * Wraps the rest of the request pipeline to log its exceptions. An exception on a request the
 * client has aborted is logged as information and swallowed. Any other exception is logged as an
 * error and rethrown, leaving its handling to earlier middleware.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class RequestExceptionLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        public RequestExceptionLoggingMiddleware(RequestDelegate next, ILogger<RequestExceptionLoggingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception e) when (context.RequestAborted.IsCancellationRequested)
            {
                _logger.LogInformation($"Request canceled: {e}");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error executing request");
                throw;
            }
        }
    }
}
