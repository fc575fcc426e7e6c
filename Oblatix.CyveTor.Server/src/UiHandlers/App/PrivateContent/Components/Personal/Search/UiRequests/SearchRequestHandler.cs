/*
 * Builds a search query for the user taken from the accessor, not from the request, and fetches a
 * translation. It then passes both to the search service. The service's async stream is returned
 * without being enumerated here.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

public class SearchRequestHandler(IUserAccessor userAccessor, SearchService searchService, TranslationCache translationCache) 
    : IRequestHandler<SearchRequest, IAsyncEnumerable<SearchResponseItem>>
{
    private readonly IUserAccessor _userAccessor = userAccessor;
    private readonly SearchService _searchService = searchService;
    private readonly TranslationCache _translationCache = translationCache;

    public async Task<IAsyncEnumerable<SearchResponseItem>> Handle(SearchRequest request, CancellationToken cancellationToken)
    {
        SearchQuery searchQuery = new(
            _userAccessor.User.UserId,
            request.Params.Device,
            request.Params.TimelineType,
            request.Params.From,
            request.Params.To,
            request.Params.MaxEndTime,
            request.Params.Filter,
            request.Params.MaxCount ?? 100,
            request.Params.OnlyUntagged);

        // This is awaited before the search starts because SearchAsync takes the translation as an
        // argument.
        Translation translation = await _translationCache.GetTranslationAsync(false,cancellationToken);

        return _searchService.SearchAsync(searchQuery,request.Params.WaitForReport, translation, cancellationToken);
    }
}
