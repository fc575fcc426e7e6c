/*
 * Runs the rest of the pipeline first. Afterward, if the response is an unstarted 401 whose
 * WWW-Authenticate header is exactly Bearer, it writes a V3HomeResource body holding one link,
 * named cyvetor/token, to the token URI. The body goes through the MVC Newtonsoft JSON output
 * formatter, with the content type picked from the request's Accept header, or its Content-Type
 * when Accept is absent.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using System.Linq;
using Microsoft.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next.Invoke(context);

            // The comparison is with the whole header value, so two appended values, or Bearer
            // followed by parameters, do not match.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == RopcgContants.TokenTypes.Bearer)
            {
                // Once the response has started, its status and body can no longer be replaced, so
                // nothing is written.
                if (context.Response?.StatusCode == 401 && !context.Response.HasStarted)
                {
                    var resource = new V3HomeResource();
                    resource.Links = new[]
                    {
                        V3Link.Create("cyvetor/token", uris.Token())
                    }.ToArray();

                    // First() throws when MVC has no Newtonsoft JSON output formatter registered.
                    var formatter = options.Value.OutputFormatters
                        .OfType<NewtonsoftJsonOutputFormatter>().First();

                    var formatterContext = new OutputFormatterWriteContext(context.Response.HttpContext,
                        writerFactory.CreateWriter,
                        typeof(V3HomeResource), resource);
                    
                    string mediaTypesValue =
                        context.Request.Headers[HeaderNames.Accept].FirstOrDefault()
                        ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault()
                        ?? "";

                    // For example, "application/json, text/plain" splits into "application/json"
                    // and "text/plain". An entry with parameters such as ";q=0.9" will not equal
                    // any supported type.
                    var mediaTypes = mediaTypesValue.Split(',').Select(a => a.Trim());

                    // FirstOrDefault takes the first supported media type the request names;
                    // with none, the formatter picks its default.
                    var mediaType = formatter.SupportedMediaTypes
                        .FirstOrDefault(smt => mediaTypes.Any(a => a.Equals(smt, System.StringComparison.OrdinalIgnoreCase)));

                    if (mediaType != null)
                    {
                        formatterContext.ContentType = new StringSegment(mediaType);
                    }

                    await formatter.WriteAsync(formatterContext);
                }
            }
        }
    }
}
