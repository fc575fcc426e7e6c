/*
 * Produces the WebCat status text shown to users. When the key provider returns null, it returns
 * the translated invalid-license message. Otherwise it returns whatever error text is held in the
 * shared WebCatServiceStatus.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;

public class WebCatServiceChecker
{
    private readonly Lazy<TranslationCache> _translationCache;
    private readonly IWebCatApiKeyProvider _webCatApiKeyProvider;
    private readonly WebCatServiceStatus _webCatServiceStatus;
    
    public WebCatServiceChecker(Lazy<TranslationCache> translationCache, IWebCatApiKeyProvider webCatApiKeyProvider, WebCatServiceStatus webCatServiceStatus)
    {
        _translationCache = translationCache;
        _webCatApiKeyProvider = webCatApiKeyProvider;
        _webCatServiceStatus = webCatServiceStatus;
    }
    
    public async Task<string> CheckAsync(CancellationToken cancellationToken = default)
    {
        var license = await _webCatApiKeyProvider.GetAsync().ConfigureAwait(false);
        if (license == null)
        {
            // The translation cache is Lazy, so it is created only when this error path is taken.
            var translation = await _translationCache.Value.GetTranslationAsync(false, cancellationToken);
            return translation.Mapper["administration.productivity.invalidLicenseError"];
        }
        
        // Can be null, because Error has no initializer and may never have been set.
        return _webCatServiceStatus.Error;
    }
}
