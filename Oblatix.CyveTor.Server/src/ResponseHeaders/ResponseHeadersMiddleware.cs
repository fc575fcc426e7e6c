/*
 * Adds a fixed set of headers to the response of every request before passing control to the next
 * middleware. The set is built once, on the first request, from the configured header map plus a
 * generated Content-Security-Policy. It is then reused from the instance field for all later
 * requests, so settings changes after that point are not picked up.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.ResponseHeaders;

public class ResponseHeadersMiddleware
{
    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _appSettings;
    private IReadOnlyDictionary<string, string>? _responseHeaders;

    public ResponseHeadersMiddleware(RequestDelegate next, GlobalAppSettings appSettings)
    {
        _next = next;
        _appSettings = appSettings;
    }

    public async Task Invoke(HttpContext context)
    {
        if (_responseHeaders == null)
        {
            var settings = _appSettings.GetSnapshot(null, false);
            // Entries with null values are dropped, and a missing setting yields an empty map.
            var headers = (settings.Get<Dictionary<string, string>>("web.responseHeaders") ?? new())
                .Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => kv.Value.MustNotBeNull("kv.Value"))!;
            var cspHeader = "default-src 'self'; " +
                            "script-src 'self' 'unsafe-inline' 'unsafe-eval'; " +
                            "style-src 'self' 'unsafe-inline'; " +
                            "connect-src 'self' https://api64.ipify.org; " +
                            "img-src 'self' data:";
            var screenshotsUrl = settings.Get<string>("screenshots.url")?.TrimEnd('/');
            // Trailing slashes are trimmed, and the URL is appended to the end of the policy, so
            // it joins the last directive, img-src.
            if (screenshotsUrl != null)
                cspHeader = cspHeader + " " + screenshotsUrl;
            // This overwrites any Content-Security-Policy entry given in settings under the same
            // key.
            headers["Content-Security-Policy"] = cspHeader;
            _responseHeaders = headers;
        }

        foreach (var (headerName, headerValue) in _responseHeaders)
            context.Response.Headers[headerName] = (StringValues)headerValue;

        await _next(context);
    }
}
