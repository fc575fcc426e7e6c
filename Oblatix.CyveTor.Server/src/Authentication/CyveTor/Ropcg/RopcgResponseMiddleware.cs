/*
 * Runs after the rest of the pipeline and rewrites 401 responses that carry the Bearer challenge
 * header and have not started. It writes a V3HomeResource with a single link to the token
 * endpoint, using the Newtonsoft JSON output formatter. The content type is taken from the
 * request's Accept header, or from Content-Type when Accept is missing, if it matches a media type
 * the formatter supports.
 */
#nullable enable
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgResponseMiddleware
{
    private readonly RequestDelegate _next;

    public RopcgResponseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(
        HttpContext context,
        IUris uris,
        IOptions<MvcOptions> options,
        IHttpResponseStreamWriterFactory writerFactory)
    {
        await _next.Invoke(context);
        // The whole header value is compared, so this only fires when the header holds exactly the
        // single value 'Bearer', as appended by RopcgAuthenticationHandler.
        if(context.Response.Headers[HeaderNames.WWWAuthenticate] == RopcgContants.TokenTypes.Bearer)
        {
            var response = context.Response;
            // A response that has started can no longer have its body replaced, so it is left
            // alone.
            if(response is { StatusCode: 401, HasStarted: false })
            {
                V3HomeResource home = new()
                {
                    Links = new[]
                    {
                        V3Link.Create("cyvetor/token", uris.Token())
                    }
                };
                // First throws if no NewtonsoftJsonOutputFormatter is registered in the MVC
                // options.
                var outputFormat = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                var formatterContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    home);

                var string2match = context.Request.Headers[HeaderNames.Accept].FirstOrDefault()
                    ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()
                    ?? "";

                // Only the first header value is used, split on commas; an entry such as
                // 'application/json;q=0.9' keeps its parameters and so does not match.
                var mediaTypes = string2match.Split(',').Select(mt => mt.Trim());
                var selectedMediaType = outputFormat.SupportedMediaTypes
                    .FirstOrDefault(smt => mediaTypes.Any(mt => mt.Equals(smt, StringComparison.OrdinalIgnoreCase)));

                if(selectedMediaType != null)
                {
                    formatterContext.ContentType = new Microsoft.Extensions.Primitives.StringSegment(selectedMediaType);
                }

                await outputFormat.WriteAsync(formatterContext);
            }
        }
    }
}
