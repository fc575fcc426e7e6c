namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    /// <summary>Every user except those marked deleted, archived ones included.</summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    /// <summary>The users with these ids that exist and are not marked deleted.</summary>
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts a new user (UserId 0) or updates an existing one, and gives back the stored copy. Throws
    /// DBConcurrencyException when the user changed since it was read.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    /// <summary>Removes the user's row for good.</summary>
    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Keeps the user from being deleted until the result is disposed.
    /// </summary>
    Task<IDisposable> LockDeleteAsync(int userId, CancellationToken cancellationToken = default);
}
