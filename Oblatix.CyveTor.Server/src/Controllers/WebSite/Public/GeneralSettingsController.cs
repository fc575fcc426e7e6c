/*
 * Serves the UI translation as a conditional GET: the current translation's ETag is sent on every
 * response, and a request whose If-None-Match equals it gets a 304 with no body instead of the
 * content.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Public;

[Route("ui-api/generalSettings")]
public class GeneralSettingsController : Controller
{
    private readonly TranslationCache _translationCache;

    public GeneralSettingsController(TranslationCache translationCache)
    {
        _translationCache = translationCache;
    }

    [HttpGet]
    [Route("getTranslation")]
    public async Task<object> GetTranslation(CancellationToken cancellationToken)
    {
        var translation = (await _translationCache.GetTranslationAsync(true, cancellationToken)).ForHttp;
        var requestETag = Request.Headers[HeaderNames.IfNoneMatch];
        Response.Headers.Append(HeaderNames.ETag, translation.ETag);

        // This is plain string equality, so a header with several values or a weak tag does not
        // match, and the full content is returned.
        if (requestETag == translation.ETag)
        {
            return new StatusCodeResult(StatusCodes.Status304NotModified);
        }

        return translation.Content;
    }
}
