/*
 * Serves the signed-in user's notifications: it lists them translated and sorted, and marks a
 * given set as read. Both actions take the user id from the accessor, never from the request, and
 * need an authorized caller.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

[Authorize]
[Route("ui-api/notifications")]
public class NotificationsController  : Controller
{
    private readonly NotificationService _notificationService;
    private readonly TranslationServices.TranslationCache _translationCache;
    private readonly IUserAccessor _userAccessor;

    public NotificationsController(NotificationService notificationService, TranslationServices.TranslationCache translationCache,
        IUserAccessor userAccessor)
    {
        _notificationService = notificationService;
        _translationCache = translationCache;
        _userAccessor = userAccessor;
    }
    
    [HttpGet]
    [Route("")]
    public async Task<NotificationViewModel[]> Get(CancellationToken cancellationToken)
    {
        var notifications = await _notificationService.GetAllForUserAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        // The translation is loaded once per request and reused for every notification.
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Sorting happens after mapping, with the most recently updated notification first.
        return notifications.Select(notification => NotificationViewModel.Create(notification, translation)).OrderByDescending(x => x.UpdatedUtcTime).ToArray();
    }

    [HttpPost]
    [Route("markAsRead")]
    public Task MarkAsRead([FromBody] MarkAsReadNotificationsResource resource, CancellationToken cancellationToken)
    {
        // The service task is returned directly. The ids from the body are passed on as given,
        // together with the current user's id.
        return _notificationService.MarkAsReadForUser(_userAccessor.User.UserId, resource.NotificationIds, cancellationToken);
    }
}
