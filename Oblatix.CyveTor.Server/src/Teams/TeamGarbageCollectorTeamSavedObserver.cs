/*
 * Requests a garbage collection run one second out for each TeamSaved event whose TeamAfterSave is
 * null. Start subscribes once, and Stop disposes the subscription and clears it so Start can
 * subscribe again.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollectorTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly TeamGarbageCollectorScheduler _teamGarbageCollectorScheduler;
    private IDisposable? _subscription;

    public TeamGarbageCollectorTeamSavedObserver(
        IObservable<TeamSaved> teamSavedObservable,
        TeamGarbageCollectorScheduler teamGarbageCollectorScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _teamGarbageCollectorScheduler = teamGarbageCollectorScheduler;
    }

    public void Start()
    {
        // A repeated Start keeps the existing subscription instead of adding a second one.
        if (_subscription is not null)
        {
            return;
        }

        // Events are observed on the task pool, so the scheduling call does not run inside the
        // publisher's notification.
        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Where(t => t.TeamAfterSave == null)
            .Subscribe(_ => _teamGarbageCollectorScheduler.Schedule(TimeSpan.FromSeconds(1)));
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
