/*
 * Serves the app-access onboarding request: the handler awaits the registry's onboarding
 * connections and copies each one into an OnboardingConnectionModel, keeping the registry's order.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

[UiRequest(UiRequestAccess.App)]
public record GetConnectionsForOnboardingRequest : IRequest<GetConnectionsForOnboardingResponse>;

public record GetConnectionsForOnboardingResponse(OnboardingConnectionModel[] OnboardingConnections);


public class GetConnectionsForOnboardingRequestHandler(ConnectionRegistry connectionRegistry)
	: IRequestHandler<GetConnectionsForOnboardingRequest, GetConnectionsForOnboardingResponse>
{
	public async Task<GetConnectionsForOnboardingResponse> Handle(GetConnectionsForOnboardingRequest request, CancellationToken cancellationToken)
	{
		var connections = await connectionRegistry.GetConnectionsForOnboarding().ConfigureAwait(false);

		return new GetConnectionsForOnboardingResponse(
		connections.Select(oc =>
			new OnboardingConnectionModel(
				oc.Id,
				oc.Title,
				oc.Description,
				oc.IsActionDisabled,
				oc.Action == null ? null : ConnectionActionModel.FromAction(oc.Action),
				oc.IconName))
			.ToArray());
	}
}
