/*
 * Turns exceptions from the rest of the pipeline into HTTP responses, as long as the response has
 * not started yet. Wrapping TargetInvocationExceptions are first stripped off. The known exception
 * types are then mapped to status codes, and each gets either a JSON error code or a plain-text
 * message before being logged. Any other exception is rethrown to the outer middleware. A
 * cancellation caused by the client aborting the request is only logged, with no response written.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ExceptionHandling;

public class ActionExceptionHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ActionExceptionHandlingMiddleware> _logger;

    public ActionExceptionHandlingMiddleware(RequestDelegate next, ILogger<ActionExceptionHandlingMiddleware> logger)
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
        catch (OperationCanceledException ex) when (ex.CancellationToken == context.RequestAborted)
        {
            _logger.LogInformation("Request canceled: {method} {path}", context.Request.Method, context.Request.Path);
        }
        catch (Exception ex) when (!context.Response.HasStarted)
        {
            var exception = FindActualException(ex);
            string? errorCodeText = null;
            switch (exception)
            {
                // Operation validation gives 403, concurrency validation 409 and every other
                // error-code exception 400; the body is the error code wrapped in ErrorResponse.
                case ErrorCodeException errorCode:
                {
                    if (errorCode is OperationValidationException)
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    }
                    else if (errorCode is ConcurrencyValidationException)
                    {
                        context.Response.StatusCode = StatusCodes.Status409Conflict;
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    }

                    // The check reads the caught exception's message, not the unwrapped one. When
                    // it is empty, only the status is set and no body is written, so the outer
                    // error status page middleware replaces the response with its HTML page.
                    if (!String.IsNullOrEmpty(ex.Message))
                    {
                        await context.WriteResultAsync(
                            new ObjectResult(new ErrorResponse(errorCode.ErrorCode)));
                    }

                    errorCodeText = " (" + errorCode.ErrorCode + ")";
                    break;
                }
                case SecurityException securityEx:
                {
                    await WriteContentResultAsync(context, securityEx.Message, StatusCodes.Status403Forbidden);
                    break;
                }
                case ValidationException validationEx:
                {
                    await WriteContentResultAsync(context, validationEx.Message, StatusCodes.Status400BadRequest);
                    break;
                }
                case NotFoundException notFound:
                {
                    await WriteContentResultAsync(context, notFound.Message, StatusCodes.Status404NotFound);
                    break;
                }
                case ConcurrencyException concurrency:
                {
                    await WriteContentResultAsync(context, concurrency.Message, StatusCodes.Status409Conflict);
                    break;
                }
                default:
                    // A bare throw rethrows the original caught exception with its stack trace
                    // intact, so the outer logging middlewares still see it.
                    throw;
            }

            // The logged type name is that of the caught exception, so for a reflection-wrapped
            // error it names TargetInvocationException rather than the inner type.
            _logger.LogInformation(
                "Error status {statustCode} response returned for exception '{exceptionName}'{errorCodeText}: {exceptionMessage}",
                context.Response.StatusCode,
                ex.GetType().Name,
                errorCodeText,
                ex.Message);
        }
    }

    /// <summary>
    /// Follows InnerException while the current exception is a TargetInvocationException. If a
    /// wrapper has no inner exception, the loop ends on null and the original exception is returned
    /// instead.
    /// </summary>
    private Exception FindActualException(Exception exception)
    {
        var result = exception;
        while (result is TargetInvocationException)
        {
            result = result.InnerException!;
        }

        return result ?? exception;
    }

    /// <summary>
    /// Writes the message as text/plain with the given status.
    /// </summary>
    private Task WriteContentResultAsync(HttpContext context, string message, int statusCode)
    {
        return context.WriteResultAsync(new ContentResult
        {
            Content = message,
            ContentType = "text/plain",
            StatusCode = statusCode
        });
    }
}
