/*
 * Serves the translation content with ETag revalidation. Each request refreshes the translation
 * cache and compares If-None-Match with the current ETag, answering 304 when they are equal.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Http.Extensions;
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
        var translation = (await _translationCache.GetTranslationAsync(ensureCacheIsCurrent: true, cancellationToken)).ForHttp;

        var etagRequest = HttpContext.Request.Headers[HeaderNames.IfNoneMatch];

        // Appended before the comparison, so both the 304 and the full response carry the ETag.
        HttpContext.Response.Headers.Append(HeaderNames.ETag, translation.ETag);
        // Plain string equality, so a header listing several tags or a weak tag never matches.
        if (etagRequest == translation.ETag)
            return new StatusCodeResult(StatusCodes.Status304NotModified);

        return translation.Content;
    }
}
