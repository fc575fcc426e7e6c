/*
 * Holds each HTTP request until the throttling service admits or rejects it, then either passes it
 * down the pipeline or answers 429 Too Many Requests. The wait is cancelled when the client aborts
 * or the application starts stopping, and in that case nothing further runs for the request. Every
 * branch of the loop ends in break or return, so it makes a single pass per request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Oblatix.CyveTor.Server.RequestThrottling
{
    public class RequestThrottlingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly RequestThrottlingService _requestThrottlingService;
        private readonly IHostApplicationLifetime _appLifetime;

        public RequestThrottlingMiddleware(RequestDelegate next, RequestThrottlingService requestThrottlingService, IHostApplicationLifetime appLifetime)
        {
            _next = next;
            _requestThrottlingService = requestThrottlingService;
            _appLifetime = appLifetime;
        }

        public async Task Invoke(
            HttpContext context,
            IUserAccessor userAccessor)
        {
            while (true)
            {
                RequestThrottlingWaitResult waitResult;
                IDisposable contextCancellationTokenRegistration, stoppingCancellationTokenRegistration;

                using (var cancellationToken = new CancellationTokenSource())
                {
                    // Both registrations feed one token, so either the client disconnecting or
                    // application shutdown ends the wait.
                    contextCancellationTokenRegistration = context.RequestAborted.Register(cancellationToken.Cancel);
                    stoppingCancellationTokenRegistration = _appLifetime.ApplicationStopping.Register(cancellationToken.Cancel);

                    try
                    {
                        waitResult = await _requestThrottlingService.WaitAsync(context, userAccessor, cancellationToken.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Nothing is written on cancel; the request ends without a response body.
                        // No need to call continue, either context or application is stopping.
                        contextCancellationTokenRegistration.Dispose();
                        stoppingCancellationTokenRegistration.Dispose();
                        break;
                    }
                }

                if (waitResult.RequestAllowed)
                {
                    // The wait result is disposed only when the response completes, so whatever it
                    // holds stays held while the rest of the pipeline runs.
                    context.Response.OnCompleted(() =>
                    {
                        waitResult.Dispose();
                        return Task.CompletedTask;
                    });

                    // The registrations are needed only during the wait, so they are released
                    // before the downstream call instead of being kept for the whole request.
                    contextCancellationTokenRegistration.Dispose();
                    stoppingCancellationTokenRegistration.Dispose();

                    await _next(context);
                    return;
                }

                // Clear drops anything already written into the response before the rejection
                // status is set.
                context.Response.Clear();
                context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                // Whole seconds, given only when the settings name a retry range.
                if (waitResult.RetryAfter != null)
                    context.Response.Headers.RetryAfter = waitResult.RetryAfter.Value.ToString();

                contextCancellationTokenRegistration.Dispose();
                stoppingCancellationTokenRegistration.Dispose();
                break;
            }
        }
    }
}
