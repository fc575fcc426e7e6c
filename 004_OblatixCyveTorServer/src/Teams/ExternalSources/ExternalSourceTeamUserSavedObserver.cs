/*
 * Watches user-saved events and asks the refresh scheduler for an immediate external team refresh
 * whenever a saved user has no previous state (UserBeforeSave is null).
 */
using Oblatix.CyveTor.Shared.Users;
using System.Reactive.Linq;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamUserSavedObserver : IDisposable
{
    private readonly IObservable<UserSaved> _userSavedObservable;
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;

    private IDisposable? _userSavedSubscription;

    public ExternalSourceTeamUserSavedObserver(IObservable<UserSaved> userSavedObservable,
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler)
    {
        _userSavedObservable = userSavedObservable;
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
    }

    public void Start()
    {
        // Checking for an existing subscription stops repeated Start calls from subscribing twice.
        if (_userSavedSubscription is null)
        {
            _userSavedSubscription = _userSavedObservable.Where(a => a.UserBeforeSave is null)
                .Subscribe(a =>
                {
                    _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.Zero, false);
                });
        }
    }

    public void Stop()
    {
        _userSavedSubscription?.Dispose();
        // Clearing the field lets a later Start subscribe again.
        _userSavedSubscription = null;
    }

    public void Dispose()
    {
        // Disposes the subscription but leaves the field set, unlike Stop.
        _userSavedSubscription?.Dispose();
    }
}
