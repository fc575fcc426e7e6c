/*
 * Persists notifications in a cached document store and scopes every read and write to the current
 * tenant's user, where a tenant without a user id sees all users. Configure builds the store and
 * must run before any other call, since _documentDatabase is only assigned there. SaveAsync holds
 * an async lock while it reads the current state, checks ownership and runs one batch of deletes,
 * creates and updates. It then releases the lock and publishes a NotificationsSaved event that
 * pairs each notification's state before the save with its state after.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationDatabase : IDocumentDatabase
{
  private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
  private readonly ITenantAccessor _tenantAccessor;
  private readonly IObserver<NotificationsSaved> _notificationsSavedObserver;

  private DocumentDatabaseWithCaching<NotificationDto, int, NotificationDto> _documentDatabase;
  private readonly AsyncLock _updateLock = new();
  private Tenant Tenant => _tenantAccessor.Tenant;

  public NotificationDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory,
    ITenantAccessor tenantAccessor, IObserver<NotificationsSaved> notificationsSavedObserver)
  {
    _documentDatabaseFactory = documentDatabaseFactory;
    _tenantAccessor = tenantAccessor;
    _notificationsSavedObserver = notificationsSavedObserver;
  }

  public async Task<Notification[]> GetAllAsync(CancellationToken cancellationToken)
  {
    using var task = Profiler.Task("NotificationDocumentDatabase.GetAll");

    var tenant = Tenant.UserId;
    var notificationDtos = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    // A tenant with no user id gets every stored notification; otherwise only that user's are
    // returned.
    return notificationDtos.Where(d => !tenant.HasValue || d.UserId == tenant).Select(i => i.CreateNotification())
      .ToArray();
  }

  public async Task<Notification?> GetAsync(int id, CancellationToken cancellationToken)
  {
    using var task = Profiler.Task("NotificationDocumentDatabase.Get");

    var notificationDto = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
    // && binds tighter than ||, so null comes back for a missing id, or for a tenant user 3 asking
    // for a notification owned by user 4.
    if (notificationDto == null || Tenant.UserId != null && notificationDto.UserId != Tenant.UserId)
      return null;

    return notificationDto.CreateNotification();
  }

  public async Task<Notification[]> SaveAsync(Notification[] createsAndUpdates, HashSet<int> deletes,
    CancellationToken cancellationToken)
  {
    using var task = Profiler.Task("NotificationDocumentDatabase.Save");

    Notification[] savedNotifications;
    Dictionary<int, Notification> notificationsBefore;
    NotificationDto[] notificationsToDelete;

    // Serialises saves so that the read of all notifications, the checks against it and the batch
    // write cannot interleave with another save on this instance.
    using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
    {
      var tenantId = Tenant.UserId;

      var batchCommands = new List<DocumentDatabaseBatchCommand<NotificationDto>>();

      // Only notifications with a timestamp are treated as updates; ToDictionary throws if two of
      // them share an Id.
      var notificationsToUpdate = createsAndUpdates
        .Where(n => n.Timestamp != null && !deletes.Contains(n.Id))
        .ToDictionary(n => n.Id);

      var allNotificationsDto = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

      var allNotifications = allNotificationsDto.ToDictionary(n => n.Id);
      // Ids that are not stored, or that belong to another user when a tenant user is set, are
      // dropped without error.
      notificationsToDelete = deletes
        .Distinct()
        .Select(id => allNotifications.GetValueOrDefault(id))
        .WhereNotNull()
        .Where(n => !tenantId.HasValue || n.UserId == tenantId)
        .ToArray();

      batchCommands.AddRange(notificationsToDelete.Select(DocumentDatabaseBatchCommand.Delete).ToArray());

      // Snapshot of the stored versions of the notifications being updated. It is used to validate
      // each update and to fill the "before" side of the published event.
      notificationsBefore = allNotifications
        .Where(n => notificationsToUpdate.ContainsKey(n.Key))
        .ToDictionary(n => n.Key, n => n.Value.CreateNotification());

      foreach (var notification in createsAndUpdates)
      {
        // Throwing here, before ExecuteBatchAsync runs, means a single foreign notification stops
        // the whole batch and nothing is written.
        if (tenantId.HasValue && notification.UserId != tenantId)
          throw new InvalidOperationException("Invalid user ID");

        // A null timestamp marks a notification that has never been stored, so it is created.
        if (notification.Timestamp == null)
        {
          batchCommands.Add(DocumentDatabaseBatchCommand.Create(NotificationDto.Create(notification)));
        }
        else
        {
          // An id that is both updated and deleted was left out of notificationsToUpdate. For
          // example, Id 5 with a timestamp that is also in deletes ends up here and throws
          // DBConcurrencyException.
          if (!notificationsBefore.TryGetValue(notification.Id, out var notificationBefore) ||
              tenantId.HasValue && notificationBefore.UserId != tenantId)
          {
            throw new DBConcurrencyException($"Notification {notification.Id} not found");
          }

          if (notificationBefore.UserId != notification.UserId)
            throw new InvalidOperationException("Cannot change notification user");

          batchCommands.Add(DocumentDatabaseBatchCommand.Update(NotificationDto.Create(notification)));
        }
      }

      var dtoDocuments = await _documentDatabase.ExecuteBatchAsync(batchCommands.ToArray(), cancellationToken)
        .ConfigureAwait(false);

      savedNotifications = dtoDocuments.Select(n => n.CreateNotification()).ToArray();
    }

    // Built after the lock is released. Each delete becomes (stored, null) and each saved
    // notification becomes (before, after). Created notifications have no entry in
    // notificationsBefore, so their before side is null.
    var notificationsSaved = notificationsToDelete.Select(n =>
        new NotificationSaved(n.CreateNotification(), null))
      .Concat(savedNotifications.Select(n => new NotificationSaved(
        notificationsBefore.GetValueOrDefault(n.Id),
        n)
      )).ToArray();

    _notificationsSavedObserver.OnNext(new NotificationsSaved(notificationsSaved));

    return savedNotifications;
  }

  void IDocumentDatabase.Configure()
  {
    // UserId and Timestamp are not serialized into the document body. They are carried as the
    // document's owner and timestamp metadata and copied back into the DTO by
    // SetUpdateDocumentMetadata.
    var documentConfiguration = DocumentConfiguration.Create<NotificationDto>()
      .SetDocumentType("Notification")
      .SetId(u => u.Id, false)
      .SetComputedOwner(u => u.UserId.ToString())
      .SetComputedKey(n => GetHashedNotificationKeyAsKey(n.Key, n.UserId))
      .DoNotSerialize(u => u.UserId)
      .SetComputedTimestamp(u => u.Timestamp, t => RandomSequence.Parse(t).Next().Format())
      .SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
      .DoNotSerialize(t => t.Timestamp)
      .SetUpdateDocumentMetadata((n, dm) =>
      {
        // Metadata id and owner come back as strings; Convert.ToInt32 throws if either is not
        // numeric.
        n.Id = Convert.ToInt32(dm.Id);
        n.UserId = Convert.ToInt32(dm.Owner);
        n.Timestamp = dm.Timestamp;
        n.UpdatedUtcTime = dm.UpdatedUtcTime;
        return n;
      });

    _documentDatabase = _documentDatabaseFactory.Create<NotificationDto, int, NotificationDto>(
      DocumentDatabaseWithCachingConfiguration.Create(
        documentConfiguration,
        d => d,
        Convert.ToInt32,
        c => c,
        Convert.ToString,
        e => e.Id,
        t => RandomSequence.Parse(t.Timestamp),
        t => t.UpdatedUtcTime,
        TimeSpan.FromMinutes(5)
      ));
  }

  /// <summary>
  /// For example, user 7 and key "Export" give "7/" followed by the hash of "EXPORT".
  /// </summary>
  private string GetHashedNotificationKeyAsKey(string notificationKey, int userId)
  {
    return NotificationKey.Format(userId, notificationKey);
  }
}

public class NotificationDto
{
  public int Id { get; set; }
  public int UserId { get; set; }
  public string Key { get; set; } = null!;
  public NotificationType Type { get; set; }
  public string ContentTranslationKey { get; set; } = null!;
  public string? ErrorContentTranslationKey { get; set; }
  public string? Url { get; set; }
  public string? CancelKey { get; set; }
  public bool IsNew { get; set; }
  public IReadOnlyDictionary<string, string> TranslationValues { get; set; } = null!;
  public DateTime CreatedUtcTime { get; set; }
  public DateTime UpdatedUtcTime { get; set; }
  public string? Timestamp { get; set; } = null!;

  /// <summary>
  /// RandomSequence.Parse receives the stored timestamp string, which is null for a DTO built from
  /// a notification that was never saved.
  /// </summary>
  public Notification CreateNotification()
    => new(Id, UserId, Key, Type, ContentTranslationKey, ErrorContentTranslationKey, Url, CancelKey, IsNew,
      TranslationValues,
      CreatedUtcTime, UpdatedUtcTime, RandomSequence.Parse(Timestamp));

  /// <summary>
  /// Returns null only when given null, which the attribute tells the nullable analysis.
  /// </summary>
  [return: NotNullIfNotNull(nameof(notification))]
  public static NotificationDto? Create(Notification? notification)
  {
    if (notification == null)
      return null;

    return new NotificationDto
    {
      Id = notification.Id,
      UserId = notification.UserId,
      Key = notification.Key,
      Type = notification.Type,
      ContentTranslationKey = notification.ContentTranslationKey,
      ErrorContentTranslationKey = notification.ErrorContentTranslationKey,
      Url = notification.Url,
      CancelKey = notification.CancelKey,
      IsNew = notification.IsNew,
      TranslationValues = notification.TranslationValues,
      CreatedUtcTime = notification.CreatedUtcTime,
      UpdatedUtcTime = notification.UpdatedUtcTime,
      Timestamp = notification.Timestamp?.Format()
    };
  }
}
