using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// Reads request bodies sent with Content-Encoding gzip, deflate or br as their plain content; a
/// body in another encoding gets 415 Unsupported Media Type.
/// </summary>
public class RequestDecompressionMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context)
    {
        var encoding = context.Request.Headers[HeaderNames.ContentEncoding].ToString().Trim();
        if (encoding.Length == 0 || encoding.Equals("identity", StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }

        Stream? decompressed = encoding.ToLowerInvariant() switch
        {
            "gzip" or "x-gzip" => new GZipStream(context.Request.Body, CompressionMode.Decompress, leaveOpen: true),
            "deflate" => new ZLibStream(context.Request.Body, CompressionMode.Decompress, leaveOpen: true),
            "br" => new BrotliStream(context.Request.Body, CompressionMode.Decompress, leaveOpen: true),
            _ => null,
        };

        if (decompressed is null)
        {
            context.Response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            await context.Response.WriteAsync($"Content-Encoding '{encoding}' is not supported.");
            return;
        }

        var original = context.Request.Body;
        await using (decompressed)
        {
            context.Request.Body = decompressed;
            // The length is the compressed one; readers go by the stream's end instead.
            context.Request.Headers.Remove(HeaderNames.ContentEncoding);
            context.Request.ContentLength = null;
            try
            {
                await next(context);
            }
            finally
            {
                context.Request.Body = original;
            }
        }
    }
}
