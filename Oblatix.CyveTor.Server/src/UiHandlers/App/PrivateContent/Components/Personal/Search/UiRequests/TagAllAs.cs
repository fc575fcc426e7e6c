/*
 * Tags every time interval that a search matches in one step. The handler parses the requested tag
 * mode and rebuilds a search query from the request's search parameters. It passes that query,
 * with the activity, notes, tag combination and billable flag, to SearchService.TagAllAs and
 * returns Unit once the call completes.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest]
public record SearchTagAllAsRequest(
    SearchParams SearchParams,
    int? ActivityId,
    string Notes,
    string TagCombination,
    bool IsBillable,
    string TagMode
) : IRequest<Unit>;

public class SearchTagAllAsRequestHandler : IRequestHandler<SearchTagAllAsRequest, Unit>
{
    private readonly IUserAccessor _userAccessor;
    private readonly SearchService _searchService;

    public SearchTagAllAsRequestHandler(SearchService searchService, IUserAccessor userAccessor)
    {
        _searchService = searchService;
        _userAccessor = userAccessor;
    }

    public async Task<Unit> Handle(SearchTagAllAsRequest request, CancellationToken cancellationToken)
    {
        // Parses case-insensitively but ignores the success flag, so text that names no TagMode
        // leaves tagMode at default(TagMode) instead of throwing.
        Enum.TryParse<TagMode>(request.TagMode, true, out var tagMode);
        // The user id comes from the accessor rather than the request payload, while the device,
        // timeline type, range, filter and untagged-only flag are copied from SearchParams.
        await _searchService.TagAllAs(
            new SearchQuery(
                _userAccessor.User.UserId,
                request.SearchParams.Device,
                request.SearchParams.TimelineType,
                request.SearchParams.From,
                request.SearchParams.To,
                null,
                request.SearchParams.Filter,
                OnlyUntagged: request.SearchParams.OnlyUntagged
            ),
            request.ActivityId,
            request.Notes,
            request.TagCombination,
            request.IsBillable,
            tagMode,
            cancellationToken
        ).ConfigureAwait(false);

        return Unit.Value;
    }
}
