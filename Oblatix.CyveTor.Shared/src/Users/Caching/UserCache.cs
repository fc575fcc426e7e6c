namespace Oblatix.CyveTor.Shared.Users.Caching;

/// <summary>
/// All users that are not marked deleted, read once from the user database and read again after any
/// user is saved (UserSaved) or after MaxAge, so sign-in and token checks need no database trip.
/// </summary>
public class UserCache : IDisposable
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);

    private readonly IUserDatabase _userDatabase;
    private readonly IDisposable _subscription;
    private readonly object _loadLock = new();
    private Snapshot? _snapshot;

    public UserCache(IUserDatabase userDatabase, IObservable<UserSaved> userSavedObservable)
    {
        _userDatabase = userDatabase;
        _subscription = userSavedObservable.Subscribe(new InvalidatingObserver(this));
    }

    public IReadOnlyCollection<ServerUser> Users => GetSnapshot().Users;

    public ServerUser? Get(int userId) => GetSnapshot().ById.GetValueOrDefault(userId);

    /// <summary>The key compares without case.</summary>
    public ServerUser? GetByUserKey(string userKey) =>
        userKey == null ? null : GetSnapshot().ByUserKey.GetValueOrDefault(userKey);

    /// <summary>Takes the token in its stored (encrypted) form.</summary>
    public ServerUser? GetByAccessToken(string encryptedToken) =>
        string.IsNullOrEmpty(encryptedToken) ? null : GetSnapshot().ByToken.GetValueOrDefault(encryptedToken);

    public void Invalidate() => _snapshot = null;

    public void Dispose() => _subscription.Dispose();

    private Snapshot GetSnapshot()
    {
        var snapshot = _snapshot;
        if (snapshot != null && DateTime.UtcNow - snapshot.LoadedUtc < MaxAge)
            return snapshot;

        lock (_loadLock)
        {
            snapshot = _snapshot;
            if (snapshot != null && DateTime.UtcNow - snapshot.LoadedUtc < MaxAge)
                return snapshot;

            // Cleared before loading, so a save that lands during the load invalidates the new copy.
            _snapshot = null;
            var users = Task.Run(() => _userDatabase.GetAllUsersAsync(CancellationToken.None)).GetAwaiter().GetResult();
            snapshot = new Snapshot(users, DateTime.UtcNow);
            Interlocked.CompareExchange(ref _snapshot, snapshot, null);
            return snapshot;
        }
    }

    private sealed class Snapshot
    {
        public Snapshot(ServerUser[] users, DateTime loadedUtc)
        {
            Users = users;
            LoadedUtc = loadedUtc;
            ById = users.GroupBy(u => u.UserId).ToDictionary(g => g.Key, g => g.First());
            ByUserKey = users.GroupBy(u => u.UserKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            ByToken = users.Where(u => !string.IsNullOrEmpty(u.Token)).GroupBy(u => u.Token!)
                .ToDictionary(g => g.Key, g => g.First());
        }

        public ServerUser[] Users { get; }
        public DateTime LoadedUtc { get; }
        public Dictionary<int, ServerUser> ById { get; }
        public Dictionary<string, ServerUser> ByUserKey { get; }
        public Dictionary<string, ServerUser> ByToken { get; }
    }

    private sealed class InvalidatingObserver(UserCache cache) : IObserver<UserSaved>
    {
        public void OnNext(UserSaved value) => cache.Invalidate();
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
