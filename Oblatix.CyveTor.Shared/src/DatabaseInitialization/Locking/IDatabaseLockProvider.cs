namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;

/// <summary>
/// Makes and checks the lock that one server process holds while it initialises a database shared
/// with others (for example the pods of a Kubernetes deployment).
/// </summary>
public interface IDatabaseLockProvider
{
    string CreateLock();

    bool IsLockOwnedByMe(string value);

    Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}
