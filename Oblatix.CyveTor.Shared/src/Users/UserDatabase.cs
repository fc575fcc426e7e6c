using System.Collections.Concurrent;
using System.Data;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The users, one "User" document each in the document database: the id is the user id (drawn from
/// the sequence on insert), the key "userType:userKey" (lowered) keeps type and key unique. Every save
/// and delete is announced through IObserver&lt;UserSaved&gt;.
/// </summary>
public class UserDatabase : IUserDatabase, IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly IObserver<UserSaved> _userSavedObserver;
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _deleteLocks = new();

    public UserDatabase(DocumentDatabase documentDatabase, IObserver<UserSaved> userSavedObserver)
    {
        _documentDatabase = documentDatabase;
        _userSavedObserver = userSavedObserver;
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        var documentQuery = DocumentQuery.All;
        if (query.UserIds != null)
            documentQuery = documentQuery.WithIds(query.UserIds.Select(id => id.ToString()).ToArray());
        if (query.UserType != null && query.UserKey != null)
            documentQuery = documentQuery.WithKey(UserDocument.FormatKey(query.UserType, query.UserKey));
        if (documentQuery.MatchesNothing)
            return [];

        var documents = await _documentDatabase.GetAsync<UserDocument>(documentQuery, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return documents
            .Select(d => d.ToServerUser())
            .Where(query.Matches)
            .OrderBy(u => u.UserId)
            .ToArray();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default)
    {
        return GetAsync(UserDatabaseQuery.All, cancellationToken);
    }

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    public async Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        return (await GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ServerUser? before = null;
        UserDocument saved;
        if (user.UserId == 0)
        {
            saved = await _documentDatabase.CreateAsync(UserDocument.From(user), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            before = (await _documentDatabase.GetAsync<UserDocument>(DocumentQuery.All.WithIds(user.UserId.ToString()), cancellationToken)
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false))
                .SingleOrDefault()?.ToServerUser()
                ?? throw new DBConcurrencyException($"User {user.UserId} not found");
            saved = await _documentDatabase.UpdateAsync(UserDocument.From(user), cancellationToken).ConfigureAwait(false);
        }

        var savedUser = saved.ToServerUser();
        _userSavedObserver.OnNext(new UserSaved(before, savedUser));
        return savedUser;
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
    {
        using (await LockDeleteAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            var before = await GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            var count = await _documentDatabase.DeleteAsync<UserDocument>(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken).ConfigureAwait(false);
            if (count > 0)
                _userSavedObserver.OnNext(new UserSaved(before.SingleOrDefault(), null));
        }
    }

    public async Task<IDisposable> LockDeleteAsync(int userId, CancellationToken cancellationToken = default)
    {
        var semaphore = _deleteLocks.GetOrAdd(userId, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(semaphore);
    }

    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<UserDocument>()
            .SetDocumentType("User")
            .SetId(d => d.UserId, serialize: false)
            .SetComputedKey(d => UserDocument.FormatKey(d.UserType, d.UserKey))
            .SetComputedTimestamp(d => d.Timestamp, _ => Guid.NewGuid().ToString("N"))
            .DoNotSerialize(d => d.Timestamp)
            .SetUpdateDocumentMetadata((d, metadata) =>
            {
                d.UserId = int.Parse(metadata.Id);
                d.Timestamp = metadata.Timestamp;
                return d;
            }));
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                semaphore.Release();
        }
    }

    /// <summary>
    /// The stored form of a ServerUser.
    /// </summary>
    public sealed class UserDocument
    {
        public int UserId { get; set; }
        public string UserType { get; set; } = "";
        public string UserKey { get; set; } = "";
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Token { get; set; }
        public string? CookieSecret { get; set; }
        public string? LockSecret { get; set; }
        public string? PasswordResetSecret { get; set; }
        public DateTime? PasswordResetDate { get; set; }
        public string? MailError { get; set; }
        public int? PrimaryTeamId { get; set; }
        public string? LdapPath { get; set; }
        public bool IsArchived { get; set; }
        public bool IsDeactivated { get; set; }
        public bool Deleted { get; set; }
        public string? Timestamp { get; set; }

        public static string FormatKey(string userType, string userKey) => UserTypeAndKey.Format(userType, userKey);

        public static UserDocument From(ServerUser user) => new()
        {
            UserId = user.UserId,
            UserType = user.UserType,
            UserKey = user.UserKey,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Email = user.StoredEmail,
            Password = user.Password,
            Token = user.Token,
            CookieSecret = user.CookieSecret,
            LockSecret = user.LockSecret,
            PasswordResetSecret = user.PasswordResetSecret,
            PasswordResetDate = user.PasswordResetDate,
            MailError = user.MailError,
            PrimaryTeamId = user.PrimaryTeamId,
            LdapPath = user.LdapPath,
            IsArchived = user.IsArchived,
            IsDeactivated = user.IsDeactivated,
            Deleted = user.Deleted,
            Timestamp = user.Timestamp,
        };

        public ServerUser ToServerUser() => new()
        {
            UserId = UserId,
            UserType = UserType,
            UserKey = UserKey,
            Username = Username,
            DisplayName = DisplayName,
            Email = Email,
            Password = Password,
            Token = Token,
            CookieSecret = CookieSecret,
            LockSecret = LockSecret,
            PasswordResetSecret = PasswordResetSecret,
            PasswordResetDate = PasswordResetDate,
            MailError = MailError,
            PrimaryTeamId = PrimaryTeamId,
            LdapPath = LdapPath,
            IsArchived = IsArchived,
            IsDeactivated = IsDeactivated,
            Deleted = Deleted,
            Timestamp = Timestamp,
        };
    }
}
