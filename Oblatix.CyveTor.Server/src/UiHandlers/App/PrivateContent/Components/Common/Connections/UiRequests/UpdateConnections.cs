/*
 * Exposes an admin-area UI request that asks the tag source service to refresh its connections,
 * passes the caller's cancellation token through, and returns no data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Common.Connections.UiRequests;

[UiRequest(UiRequestAccess.AdminArea)]
public record UpdateConnectionsRequest : IRequest<Unit>;

public class UpdateConnectionsRequestHandler : IRequestHandler<UpdateConnectionsRequest, Unit>
{
    private readonly TagSourceService _tagSourceService;

    public UpdateConnectionsRequestHandler(TagSourceService tagSourceService)
    {
        _tagSourceService = tagSourceService;
    }

    public async Task<Unit> Handle(UpdateConnectionsRequest request, CancellationToken cancellationToken)
    {
        // Any exception from the update reaches the caller, because nothing here catches it.
        await _tagSourceService.UpdateAsync(cancellationToken);
        return Unit.Value;
    }
}
