using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// For API requests that ask for a CyveTor media type (application/vnd.cyvetor.vN+json), checks
/// that the server speaks that API version: an unsupported version gets 406 Not Acceptable
/// (naming the versions it supports) instead of an action-less 404. The JSON formatters then answer
/// in the asked media type.
/// </summary>
public class ContentFormatSelectorMiddleware(RequestDelegate next)
{
    public Task Invoke(HttpContext context)
    {
        var request = context.Request;
        if (request.Path.StartsWithSegments("/api"))
        {
            var version = request.GetApiVersionFromContentType() ?? request.GetApiVersionFromAccept();
            if (version is not null && !ApiHelper.IsValidApiVersion(version))
            {
                context.Response.StatusCode = StatusCodes.Status406NotAcceptable;
                return context.Response.WriteAsync(
                    $"API version {version} is not supported; supported versions: {ApiHelper.MinSupportedApiVersion}-{ApiHelper.MaxSupportedApiVersion}.");
            }
        }

        return next(context);
    }
}
