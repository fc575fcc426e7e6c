/*
 * Answers GetAllLeaveTypesRequest by fetching a translation from the cache and passing it to the
 * leave type database. The database returns the types in its own order. Each one is mapped to a
 * GetAllLeaveTypeModel, and that order is kept in the array.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Mediator;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

public class GetAllLeaveTypesRequestHandler : IRequestHandler<GetAllLeaveTypesRequest, GetAllLeaveTypesResponse>
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly TranslationCache _translationCache;

    public GetAllLeaveTypesRequestHandler(
        LeaveTypeDatabase leaveTypeDatabase,
        TranslationCache translationCache)
    {
        _leaveTypeDatabase = leaveTypeDatabase;
        _translationCache = translationCache;
    }

    public async Task<GetAllLeaveTypesResponse> Handle(GetAllLeaveTypesRequest request, CancellationToken cancellationToken)
    {
        // The translation is fetched before the query because GetOrderedLeaveTypesAsync takes it
        // as an input; false is passed through as is.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // ToArrayAsync drains the async sequence into an array, so no types gives an empty array
        // rather than null.
        var types = await _leaveTypeDatabase.GetOrderedLeaveTypesAsync(translation, cancellationToken)
            .Select(lt => new GetAllLeaveTypeModel(lt.Id, lt.Name, lt.Color, lt.SpecialType, lt.IsEditable))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return new GetAllLeaveTypesResponse(types);
    }
}
