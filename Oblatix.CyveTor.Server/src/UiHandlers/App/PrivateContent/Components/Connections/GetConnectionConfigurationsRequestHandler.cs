/*
 * Answers the app-access request for connection configurations. The handler awaits the registry's
 * configuration list and projects each entry into a ConnectionModel, converting every action
 * through ConnectionActionModel.FromAction. Entries keep the registry's order, and an empty list
 * gives an empty array.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

/// <summary>
/// Array-based view of one connection as returned to the UI; Actions holds converted action models,
/// not the registry's action objects.
/// </summary>
public record ConnectionModel(string Name, string Description, string ConnectionType, ConnectionActionModel[] Actions, string IconName);

public record ConnectionTypeModel(string Name, string Description, ConnectionActionModel Action, string IconName);

[UiRequest(UiRequestAccess.App)]
public record GetConnectionConfigurationsRequest : IRequest<GetConnectionConfigurationsResponse>;

public record GetConnectionConfigurationsResponse(ConnectionModel[] ConnectionConfigurations);

public class GetConnectionConfigurationsRequestHandler(ConnectionRegistry connectionRegistry)
	: IRequestHandler<GetConnectionConfigurationsRequest, GetConnectionConfigurationsResponse>
{
	public async Task<GetConnectionConfigurationsResponse> Handle(GetConnectionConfigurationsRequest request,
		CancellationToken cancellationToken)
	{
		var connectionConfigurations = await connectionRegistry.GetConnectionsConfiguration()
			.ConfigureAwait(false);

		// ToArray is called on both the inner and outer projections, so the response holds fixed
		// arrays rather than deferred queries over the registry data.
		return new GetConnectionConfigurationsResponse(connectionConfigurations.Select(c =>
				new ConnectionModel(
					c.Name,
					c.Description,
					c.ConnectionType,
					c.Actions.Select(ConnectionActionModel.FromAction).ToArray(),
					c.IconName))
			.ToArray());
	}
}
