/*
 * Tags only the time intervals the user picked in the UI. The handler turns each submitted
 * Start/End pair into an Interval<DateTimeOffset> and checks for cancellation. It then hands the
 * caller's user id, activity, notes, tag combination, billable flag and parsed tag mode to
 * SearchService.TagSelectedAs.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest]
public record SearchTagSelectedAsRequest(
    int? ActivityId,
    string Notes,
    string TagCombination,
    bool IsBillable,
    string TagMode,
    TagSelectedAsIntervalModel[] TimeIntervals
) : IRequest<Unit>;

public class SearchTagSelectedAsRequestHandler : IRequestHandler<SearchTagSelectedAsRequest, Unit>
{
    private readonly IUserAccessor _userAccessor;
    private readonly SearchService _searchService;

    public SearchTagSelectedAsRequestHandler(IUserAccessor userAccessor, SearchService searchService)
    {
        _userAccessor = userAccessor;
        _searchService = searchService;
    }

    public async Task<Unit> Handle(SearchTagSelectedAsRequest request, CancellationToken cancellationToken)
    {
        // Select is deferred, so intervals are built only when TagSelectedAs enumerates them. Each
        // DateTime converts implicitly to DateTimeOffset, using a zero offset for Utc kind and the
        // local offset otherwise.
        var intervals = request.TimeIntervals.Select(ti => new Interval<DateTimeOffset>(ti.Start, ti.End));

        cancellationToken.ThrowIfCancellationRequested();
        // Unlike the tag-all handler, Enum.Parse throws on an unrecognized tag mode, so bad input
        // fails the request before any tagging starts.
        await _searchService.TagSelectedAs(
            _userAccessor.User.UserId,
            request.ActivityId,
            request.Notes,
            request.TagCombination,
            request.IsBillable,
            Enum.Parse<TagMode>(request.TagMode, true),
            intervals,
            cancellationToken
        ).ConfigureAwait(false);

        return Unit.Value;
    }
}

public record TagSelectedAsIntervalModel(
    DateTime Start,
    DateTime End
);
