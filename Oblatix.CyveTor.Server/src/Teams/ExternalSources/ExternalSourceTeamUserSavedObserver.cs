/*
 * Triggers a team refresh whenever a user is created, since a new user may belong to a team
 * defined in an external source. Start subscribes to the user-saved stream, and Stop removes the
 * subscription so Start can subscribe again.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamUserSavedObserver : IDisposable
{
    public ExternalSourceTeamUserSavedObserver(
        IObservable<UserSaved> userSavedObservable,
        ExternalSourceTeamRefreshScheduler externalSourceTeamRefreshScheduler)
    {
        _userSavedObservable = userSavedObservable;
        _externalSourceTeamRefreshScheduler = externalSourceTeamRefreshScheduler;
    }

    public void Start()
    {
        if (_userSavedSubscription == null)
        {
            // The null check makes repeated Start calls keep a single subscription.
            _userSavedSubscription = _userSavedObservable
                .Where(s => s.UserBeforeSave == null) // only NEW users matter
                .Subscribe(_ =>
                {
                    // Every new user sends a request to the scheduler with a zero time span; edits
                    // to existing users are filtered out above.
                    _externalSourceTeamRefreshScheduler.Schedule(TimeSpan.Zero, false);
                });
        }
    }

    public void Stop()
    {
        _userSavedSubscription?.Dispose();
        // Clearing the field is what allows a later Start to subscribe again.
        _userSavedSubscription = null;
    }

    public void Dispose()
    {
        _userSavedSubscription?.Dispose();
    }

    private readonly IObservable<UserSaved> _userSavedObservable;
    private readonly ExternalSourceTeamRefreshScheduler _externalSourceTeamRefreshScheduler;
    private IDisposable? _userSavedSubscription;
}
