using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Client;

/// <summary>
/// Lets a client choose the response format with the query parameter "format" (json or xml)
/// where it cannot set the Accept header; the parameter then replaces that header.
/// </summary>
public class ContentFormatSelectorMiddleware
{
    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        { "json", "application/json" },
        { "xml", "application/xml" },
    };

    private readonly RequestDelegate _next;

    public ContentFormatSelectorMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        if (context.Request.Query.TryGetValue("format", out var format) &&
            MediaTypes.TryGetValue(format.ToString(), out var mediaType))
        {
            context.Request.Headers[HeaderNames.Accept] = mediaType;
        }

        return _next(context);
    }
}
