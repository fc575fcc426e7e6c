/*
 * Lets a caller with settings access have the tag-source service update its connections, returning
 * Unit once the update has finished.
 */
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Settings.UiRequests;

[UiRequest(UiRequestAccess.CanAccessSettings)]
public record UpdateConnectionsRequest : IRequest<Unit>;

public class UpdateConnectionsRequestHandler(TagSourceService tagSourceService) : IRequestHandler<UpdateConnectionsRequest, Unit>
{
    public async Task<Unit> Handle(UpdateConnectionsRequest request, CancellationToken cancellationToken)
    {
        // The call is awaited, so the request completes only after the update, and its failures
        // reach the caller.
        await tagSourceService.UpdateAsync(cancellationToken);
        return Unit.Value;
    }
}
