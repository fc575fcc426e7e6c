/*
 * Request body listing the ids of notifications to mark as read.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public record MarkAsReadNotificationsResource(int[] NotificationIds);
