/*
 * Refreshes one externally sourced team, chosen by id, on request from a global admin. Unlike the
 * refresh of all teams, it awaits the work, so the reply comes only after the refresh finishes.
 * Errors from the refresh reach the caller.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.GlobalAdminMode)]
public record RefreshSingleExternalTeamRequest(int TeamId) : IRequest<Unit>;

public class RefreshSingleExternalTeamRequestHandler
    : IRequestHandler<RefreshSingleExternalTeamRequest, Unit>
{
    private readonly ExternalSourceTeamRefreshService _externalSourceTeamRefreshService;

    public RefreshSingleExternalTeamRequestHandler(
        ExternalSourceTeamRefreshService externalSourceTeamRefreshService)
    {
        _externalSourceTeamRefreshService = externalSourceTeamRefreshService;
    }

    public async Task<Unit> Handle(RefreshSingleExternalTeamRequest request, CancellationToken cancellationToken)
    {
        // The caller's cancellation token is passed on, so cancelling the request can stop the
        // refresh.
        await _externalSourceTeamRefreshService.RefreshTeamAsync(request.TeamId, cancellationToken)
            .ConfigureAwait(false);
        return Unit.Value;
    }
}
