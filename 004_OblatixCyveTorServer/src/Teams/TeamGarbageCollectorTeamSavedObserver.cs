using System.Reactive.Linq;
using static Oblatix.CyveTor.Shared.Schedulers;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollectorTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly TeamGarbageCollectorScheduler _teamGarbageCollectorScheduler;
    private IDisposable? _subscription;

    public TeamGarbageCollectorTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, TeamGarbageCollectorScheduler teamGarbageCollectorScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _teamGarbageCollectorScheduler = teamGarbageCollectorScheduler;
    }

    public void Start()
    {
        // Calling Start twice does not add a second subscription.
        if (_subscription != null)
        {
            return;
        }
            
        // Events are handled on the task pool, off the thread that saved the team.
        _subscription = _teamSavedObservable.ObserveOn(TaskPool)
            // At this time, we react only to team deletion, not to team creation. It's because in the server
            // timeplex mode, it may result in unnecessary garbage cleanup runs in situations when there are
            // multiple different apps working concurrently (on mt.db!) and one of them makes a team change.
            // It's not a problem, because after 1 day, the garbage will be automatically collected anyway.
            .Where(a => a.TeamAfterSave is null)
            .Subscribe(_ => _teamGarbageCollectorScheduler.Schedule(TimeSpan.FromSeconds(1)));
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
