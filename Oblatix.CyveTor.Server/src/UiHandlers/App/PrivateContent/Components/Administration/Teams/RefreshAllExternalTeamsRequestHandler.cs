/*
 * Starts a refresh of every externally sourced team on request from a global admin. The handler
 * only passes the request to the scheduler and returns at once, so the UI call finishes before the
 * refresh does.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.GlobalAdminMode)]
public record RefreshAllExternalTeamsRequest : IRequest<Unit>;

public class RefreshAllExternalTeamsRequestHandler
    : IRequestHandler<RefreshAllExternalTeamsRequest, Unit>
{
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;

    public RefreshAllExternalTeamsRequestHandler(
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler)
    {
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
    }

    public Task<Unit> Handle(RefreshAllExternalTeamsRequest request, CancellationToken cancellationToken)
    {
        // Nothing is awaited here, so any failure in the refresh never reaches this caller.
        _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.MinValue, true);
        return Task.FromResult(Unit.Value);
    }
}
