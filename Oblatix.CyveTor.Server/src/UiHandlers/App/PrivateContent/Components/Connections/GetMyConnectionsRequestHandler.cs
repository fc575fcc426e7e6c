/*
 * Handles the app-access request for the current user's connections. The handler maps
 * GetMyConnections into the same ConnectionModel shape used for configurations, converting each
 * action with ConnectionActionModel.FromAction.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

[UiRequest(UiRequestAccess.App)]
public record GetUserConnectionsRequest : IRequest<GetUserConnectionsResponse>;

public record GetUserConnectionsResponse(ConnectionModel[] Connections);

public class GetUserConnectionsRequestHandler(ConnectionRegistry connectionRegistry)
	: IRequestHandler<GetUserConnectionsRequest, GetUserConnectionsResponse>
{
	public async Task<GetUserConnectionsResponse> Handle(GetUserConnectionsRequest request,
		CancellationToken cancellationToken)
	{
		var connections = await connectionRegistry
			.GetMyConnections()
			.ConfigureAwait(false);

		// ToArray materialises the projection, so the response carries a fixed array built once.
		return new GetUserConnectionsResponse(connections.Select(c =>
			new ConnectionModel(
				c.Name,
				c.Description,
				c.ConnectionType,
				c.Actions.Select(ConnectionActionModel.FromAction).ToArray(),
				c.IconName
			)).ToArray());
	}
}
