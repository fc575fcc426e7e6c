using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

public class SearchDeleteAllRequestHandler(IUserAccessor userAccessor, SearchService searchService)
  : IRequestHandler<SearchDeleteAllRequest, Unit> {

  public async Task<Unit> Handle(SearchDeleteAllRequest request, CancellationToken cancellationToken) {
    // Device is passed as the environment id. MaxEndTime and MaxCount stay null, so the deletion
    // is bounded only by the user, dates, timeline type, filter and the untagged-only flag.
    var q = new SearchQuery(userAccessor.User.UserId,
      request.SearchParams.Device,
      request.SearchParams.TimelineType,
      request.SearchParams.From,
      request.SearchParams.To, null, 
      request.SearchParams.Filter, null) {
      OnlyUntagged = request.SearchParams.OnlyUntagged
    };
    await searchService.DeleteAllAsync(q, 1000, cancellationToken).ConfigureAwait(false);
    return Unit.Value;
  }
}
