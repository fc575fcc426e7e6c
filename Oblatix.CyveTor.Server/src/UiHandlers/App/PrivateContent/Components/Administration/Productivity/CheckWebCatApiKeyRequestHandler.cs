/*
 * Checks the WebCat service through the checker and wraps the returned error string in the
 * response. The string is passed on unchanged, null included.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Shared.Mediator;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UsedImplicitly]
public class CheckWebCatApiKeyRequestHandler : IRequestHandler<CheckWebCatApiKeyRequest, CheckWebCatApiKeyResponse>
{
    private readonly WebCatServiceChecker _webCatServiceChecker;

    public CheckWebCatApiKeyRequestHandler(WebCatServiceChecker webCatServiceChecker)
    {
        _webCatServiceChecker = webCatServiceChecker;
    }

    public async Task<CheckWebCatApiKeyResponse> Handle(CheckWebCatApiKeyRequest request, CancellationToken cancellationToken)
    {
        // The awaited result goes straight into the response without any inspection here.
        var error = await _webCatServiceChecker.CheckAsync(cancellationToken).ConfigureAwait(false);
        return new CheckWebCatApiKeyResponse(error);
    }
}
