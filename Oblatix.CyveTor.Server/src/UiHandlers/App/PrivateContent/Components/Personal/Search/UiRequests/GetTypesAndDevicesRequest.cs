/*
 * Fetches the timeline types and devices the current user can search by, plus a flag for whether a
 * server tag timeline exists. The handler passes only the user id to the search service and
 * repackages the returned tuple into a response record.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

[UiRequest]
public record GetTypesAndDevicesRequest() : IRequest<GetTypesAndDevicesResponse>;

public record GetTypesAndDevicesResponse(
    string[] TimelineTypes,
    SearchEnvironment[] Devices,
    bool ServerTagTimelineExists);

public class GetTypesAndDevicesRequestHandler : IRequestHandler<GetTypesAndDevicesRequest, GetTypesAndDevicesResponse>
{
    private readonly IUserAccessor _userAccessor;
    private readonly SearchService _searchService;

    public GetTypesAndDevicesRequestHandler(IUserAccessor userAccessor, SearchService searchService)
    {
        _userAccessor = userAccessor;
        _searchService = searchService;
    }

    public async Task<GetTypesAndDevicesResponse> Handle(GetTypesAndDevicesRequest request, CancellationToken cancellationToken)
    {
        // The tuple is deconstructed by position, so its element order must match the response
        // constructor's parameters: types, devices, then flag.
        var (timelineTypes, devices, serverTagTimelineExists) = await _searchService
            .GetSearchOptionsAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        return new GetTypesAndDevicesResponse(timelineTypes, devices, serverTagTimelineExists);
    }
}
