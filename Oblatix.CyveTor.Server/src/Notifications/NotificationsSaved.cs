/*
 * Delivers all changes from one save to observers as a single event.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationsSaved
{
  public NotificationSaved[] Notifications { get; }

  public NotificationsSaved(NotificationSaved[] notificationsSaved)
  {
    Notifications = notificationsSaved;
  }
}
