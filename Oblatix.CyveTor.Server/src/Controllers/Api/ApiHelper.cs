/*
 * Extension helpers that read the requested API version from vendor media types and sort requests
 * into API calls and browser calls. The version comes from a vendor Content-Type first, then from
 * Accept, then falls back to the default. The supported range lives in settable static properties,
 * which the startup service overwrites from configuration.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public static class ApiHelper
{
    public const int DefaultApiVersion = 3;

    public static int MinSupportedApiVersion { get; set; } = 2;

    public static int MaxSupportedApiVersion { get; set; } = DefaultApiVersion;

    public static int? GetApiVersionFromContentType(this HttpRequest request)
    {
        var mediaType = request.ContentType == null ? null : ParsedMediaType.Parse(request.ContentType);

        // A missing Content-Type or a non-vendor one gives no version, so the caller falls through
        // to Accept.
        if (!(mediaType?.IsVendorSubType ?? false))
        {
            return null;
        }

        return mediaType.ApiVersion;
    }

    public static int? GetApiVersionFromAccept(this HttpRequest request)
    {
        var mediaTypes = request.Headers[HeaderNames.Accept]
            .SelectMany(h => h.Split(','))
            .Select(ct => ct.Trim())
            .Select(ParsedMediaType.Parse)
            .Where(p => p.IsVendorSubType)
            .ToArray();

        // Prefers the first vendor type whose version is in range. With bounds 2 to 3, versions 5
        // then 3 yield 3, while 5 alone still yields 5.
        var mediaType = mediaTypes
            .FirstOrDefault(a => IsValidApiVersion(a.ApiVersion));

        return mediaType?.ApiVersion ?? mediaTypes.FirstOrDefault()?.ApiVersion;
    }
    
    public static int GetApiVersionOrDefault(this HttpRequest request)
    {
        return request.GetApiVersionFromContentType() ?? request.GetApiVersionFromAccept() ?? DefaultApiVersion;
    }

    public static bool IsValidApiVersion(int? apiVersion)
    {
        // A null version makes both lifted comparisons false, so null is never valid.
        return apiVersion >= MinSupportedApiVersion && apiVersion <= MaxSupportedApiVersion;
    }

    public static bool IsApiRequest(this HttpRequest request)
    {
        // A Bearer authorization marks an API call whatever the Accept header says.
        if (System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(request.Headers[HeaderNames.Authorization], out var authenticationHeaderValue))
        {
            if (authenticationHeaderValue.Scheme.EqualsIgnoringCase("Bearer"))
            {
                return true;
            }
        }

        // Only the first Accept value is split, and parameters after ';' are dropped. An empty
        // Accept lists no HTML, so the request counts as an API call.
        var acceptedMediaTypes = (request.Headers[HeaderNames.Accept].FirstOrDefault() ?? string.Empty)
            .Split(',')
            .Select(ct => ct.Trim().Split(';')[0])
            .Where(ct => !string.IsNullOrEmpty(ct))
            .ToArray();

        var acceptsHtml = acceptedMediaTypes
            .Select(at => at)
            .Any(mt => string.Compare(mt, MediaTypes.TextHtml, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(mt, "*/*", StringComparison.OrdinalIgnoreCase) == 0);

        return !acceptsHtml;
    }

    public static bool IsJavascriptRequest(this HttpRequest request)
    {
        return request.Headers["Request-Source"] == "javascript";
    }
}
