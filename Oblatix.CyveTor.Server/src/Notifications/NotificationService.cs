/*
 * Offers per-user notification operations on top of NotificationDatabase. Each one reads every
 * notification visible to the current tenant, filters in memory and writes the changes back
 * through a single SaveAsync call. Changing a notification's content or type is done by deleting
 * the old record and creating a new one, while marking as read is done as an in-place update.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationService
{
  private readonly NotificationDatabase _notificationDatabase;
  private readonly IUserDatabase _userDatabase;
  private readonly AuthorizationReader _authorizationReader;
  private readonly ITenantAccessor _tenantAccessor;
  private readonly ITenantScopeFactory _tenantScopeFactory;
  private readonly TranslationCache _translationCache;
  private const int MaxUserNotificationsCount = 100;
  private static readonly TimeSpan MaxNotificationAge = TimeSpan.FromDays(30);

  private Tenant Tenant => _tenantAccessor.Tenant;

  public NotificationService(NotificationDatabase notificationDatabase, IUserDatabase userDatabase,
    AuthorizationReader authorizationReader, ITenantAccessor tenantAccessor, ITenantScopeFactory tenantScopeFactory,
    TranslationCache translationCache)
  {
    _notificationDatabase = notificationDatabase;
    _userDatabase = userDatabase;
    _authorizationReader = authorizationReader;
    _tenantAccessor = tenantAccessor;
    _tenantScopeFactory = tenantScopeFactory;
    _translationCache = translationCache;
  }

  public async Task<Notification[]> GetAllForUserAsync(int userId, CancellationToken cancellationToken)
  {
    var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

    // GetAllAsync has already applied the tenant filter; this step narrows the result to the
    // requested user.
    return notifications.Where(n => n.UserId == userId).ToArray();
  }

  public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
  {
    var notifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);
    var notificationIdsToDelete = notifications.Where(n => n.UserId == userId)
      .Select(x => x.Id)
      .ToHashSet();

    await _notificationDatabase.SaveAsync(Array.Empty<Notification>(), notificationIdsToDelete, cancellationToken)
      .ConfigureAwait(false);
  }

  public async Task<bool> NotificationExistsAsync(string? notificationKey, CancellationToken cancellationToken)
  {
    var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

    // Exact, case-sensitive comparison of the raw key across every notification visible to the
    // tenant, whoever owns it.
    return notifications.Any(x => x.Key == notificationKey);
  }

  public async Task CollectGarbageAsync(bool changeInProgressToError, CancellationToken cancellationToken)
  {
    // The all-tenants scope lets the cleanup see every user's notifications until the method ends.
    using var fullAccess = _tenantScopeFactory.CreateAll();

    var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
      .ConfigureAwait(false);

    var keepNotificationMinUtcTime = Clock.DateTimeUtcNow().Subtract(MaxNotificationAge);
    var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    // For each user, keeps the newest 100 notifications created in the last 30 days. A user with
    // 120 recent notifications loses the 20 oldest.
    var notificationsToKeep = notifications.GroupBy(n => n.UserId).SelectMany(g =>
        g.Where(n => n.CreatedUtcTime >= keepNotificationMinUtcTime).OrderByDescending(n => n.CreatedUtcTime)
          .Take(MaxUserNotificationsCount))
      .ToArray();
    var notificationIdsToKeep = notificationsToKeep.Select(n => n.Id).ToHashSet();
    // With changeInProgressToError set, every InProgress notification is deleted, including kept
    // ones, because a new Error copy replaces each kept one below.
    var notificationIdsToDelete = notifications
      .Where(n => !notificationIdsToKeep.Contains(n.Id) ||
                  changeInProgressToError && n.Type == NotificationType.InProgress).ToHashSet(x => x.Id);
    var notificationsToSave = Array.Empty<Notification>();

    if (changeInProgressToError)
    {
      // Only kept InProgress notifications get an Error replacement under the same key. Ones past
      // the age or count limit are simply deleted.
      notificationsToSave = notificationsToKeep.Where(x => x.Type == NotificationType.InProgress).Select(x =>
          Notification.CreateNew(x.UserId, x.Key,
            NotificationType.Error, x.ErrorContentTranslationKey ?? x.ContentTranslationKey, null,
            Urls.Message(translation.Mapper.GetValueOrDefault("notifications.serverRestarted"), UrlMessageType.Error), null, null))
        .ToArray();
    }

    // Skips the save, and with it the change event, when there is nothing to change.
    if (notificationsToSave.Any() || notificationIdsToDelete.Any())
    {
      await _notificationDatabase.SaveAsync(notificationsToSave, notificationIdsToDelete, cancellationToken)
        .ConfigureAwait(false);
    }
  }

  public async Task MarkAsReadForUser(int userId, int[]? notificationIds, CancellationToken cancellationToken)
  {
    if (notificationIds == null || notificationIds.Length == 0)
      return;

    var notificationIdsHashSet = notificationIds.ToHashSet();

    var notifications = await GetAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);

    // Ids that are not among this user's notifications are ignored.
    var notificationsToChange =
      (from n in notifications where notificationIdsHashSet.Any(id => id == n.Id) select n).ToArray();

    // The copies keep their timestamp, so SaveAsync treats them as updates rather than creates.
    var changedNotifications =
      notificationsToChange.Select(newNotification => newNotification with { IsNew = false })
        .ToArray();

    await _notificationDatabase.SaveAsync(changedNotifications, new HashSet<int>(), cancellationToken)
      .ConfigureAwait(false);
  }

  public async Task CreateAsync(CreateNotification createNotification, CancellationToken cancellationToken)
  {
    var userIds =
      await GetUserIdsAsync(createNotification.UserId, createNotification.IsSystem, cancellationToken)
        .ConfigureAwait(false);

    if (!userIds.Any())
      return;

    var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    // ToDictionary throws if two stored notifications share the same user and key.
    var existingNotifications = notifications.ToDictionary(n => (n.UserId, n.Key));

    // An existing notification with the same user and key is deleted, so each user ends up with
    // exactly one notification for the key.
    var notificationIdsToDelete = userIds
      .Select(id => existingNotifications.GetValueOrDefault((id, createNotification.Key)))
      .WhereNotNull()
      .Select(n => n.Id)
      .ToHashSet();

    var notificationsToSave = userIds.Select(userId =>
        Notification.CreateNew(userId, createNotification.Key, createNotification.Type,
          createNotification.ContentTranslationKey,
          createNotification.ErrorContentTranslationKey,
          createNotification.Url, createNotification.CancelKey, createNotification.TranslationValues))
      .ToArray();

    if (notificationsToSave.Any())
    {
      await _notificationDatabase.SaveAsync(notificationsToSave, notificationIdsToDelete, cancellationToken)
        .ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Starts from all users or a single one. System notifications are limited to users allowed to
  /// view them. A tenant user then narrows the list to itself; for example, tenant user 3 with no
  /// userId given yields [3] when user 3 exists.
  /// </summary>
  private async Task<int[]> GetUserIdsAsync(int? userId, bool isSystem, CancellationToken cancellationToken)
  {
    var query = UserDatabaseQuery.All;

    if (userId != null)
      query = query.WithUserId(userId.Value);

    var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

    if (isSystem)
    {
      users = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server,
        Operation.ViewSystemNotifications,
        users, cancellationToken).ConfigureAwait(false);
    }

    if (Tenant.UserId != null)
      users = users.Where(u => u.UserId == Tenant.UserId.Value).ToArray();

    return users.Select(u => u.UserId).ToArray();
  }
}
