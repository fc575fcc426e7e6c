/*
 * Extension methods that work out which API version a request asks for, and whether it is an API
 * call rather than a page request. The version is taken from a vendor Content-Type first, then
 * from vendor Accept entries, and falls back to DefaultApiVersion. The supported range lives in
 * static properties that the startup service above may overwrite. ApiVersionAttribute and
 * ApiHomeMiddleware use these checks.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public static class ApiHelper
    {
        public static int MinSupportedApiVersion { get; set; } = 2;
        public static int MaxSupportedApiVersion { get; set; } = 3;

        public const int DefaultApiVersion = 3;

        public static int? GetApiVersionFromContentType(this HttpRequest request)
        {
            ParsedMediaType contentType = request.ContentType == null ? null : ParsedMediaType.Parse(request.ContentType);
            if (contentType == null || !contentType.IsVendorSubType)
                return null;

            return contentType.ApiVersion;
        }

        /// <summary>
        /// Every Accept value is split on commas, and only vendor types are kept. The first one
        /// with a version in range wins; otherwise the first vendor type's version is returned even
        /// if it is unsupported, or null if there are none. Example with range 2–3: vendor versions
        /// 1 then 3 give 3, and a lone 1 gives 1.
        /// </summary>
        public static int? GetApiVersionFromAccept(this HttpRequest request)
        {
            var supportedAccept = request.Headers[HeaderNames.Accept]
                .SelectMany(a => a.Split(','))
                .Select(a => a.Trim())
                .Select(ParsedMediaType.Parse)
                .Where(a => a.IsVendorSubType)
                .ToArray();

            int? apiVersion = supportedAccept
                .FirstOrDefault(a => IsValidApiVersion(a.ApiVersion))
                ?.ApiVersion;

            if (apiVersion == null)
                return supportedAccept.FirstOrDefault()?.ApiVersion;

            return apiVersion;
        }

        /// <summary>
        /// Content-Type wins over Accept, and the result is not compared with the supported range.
        /// </summary>
        public static int GetApiVersionOrDefault(this HttpRequest request)
        {
            int? requestApiVersion = request.GetApiVersionFromContentType();

            if (requestApiVersion == null)
                return request.GetApiVersionFromAccept() ?? DefaultApiVersion;

            return requestApiVersion.Value;
        }

        /// <summary>
        /// A null version makes both lifted comparisons false, so null is never valid.
        /// </summary>
        public static bool IsValidApiVersion(int? apiVersion)
        {
            return apiVersion >= MinSupportedApiVersion && apiVersion <= MaxSupportedApiVersion;
        }

        public static bool IsApiRequest(this HttpRequest request)
        {
            AuthenticationHeaderValue authenticationHeaderValue;

            if (AuthenticationHeaderValue.TryParse(request.Headers[HeaderNames.Authorization], out authenticationHeaderValue) && authenticationHeaderValue.Scheme.EqualsIgnoringCase("Bearer"))
            {
                return true;
            }

            string[] acceptHeaderMediaTypes = (request.Headers[HeaderNames.Accept].FirstOrDefault() ?? "").Split(',')
                .Select((s) => s.Trim().Split(';')[0])
                .Where((s) => !string.IsNullOrEmpty(s))
                .ToArray();

            bool acceptsTextHtml = acceptHeaderMediaTypes.Any((s) => s == "*/*" || s.EqualsIgnoringCase(MediaTypes.TextHtml));
            return !acceptsTextHtml;
        }

        public static bool IsJavascriptRequest(this HttpRequest request)
        {
            return request.Headers["Request-Source"] == "javascript";
        }
    }
}
