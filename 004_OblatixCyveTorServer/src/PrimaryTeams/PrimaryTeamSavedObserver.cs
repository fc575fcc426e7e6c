/*
 * Turns each TeamSaved event into a request to run the primary team updater one second later,
 * delivered on the task pool instead of the publishing thread. Start subscribes at most once, and
 * Stop disposes the subscription and clears it, so Start can subscribe again afterwards.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(
        IObservable<TeamSaved> teamSavedObservable,
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // A repeated Start is ignored, so a single save never schedules twice through duplicate
        // subscriptions.
        if (_subscription is not null)
            return;

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(a => _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)));
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
