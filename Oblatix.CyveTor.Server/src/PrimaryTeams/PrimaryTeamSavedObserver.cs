/*
 * Turns each TeamSaved event into a request to run the primary-team update one second later,
 * delivered on the task pool so the event's publisher does not run the scheduling itself. Start
 * subscribes only once, and Stop ends the subscription and clears it so Start can subscribe again.
 */
using System;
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
        if (_subscription is not null)
        {
            return;
        }

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ => { _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)); });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
