/*
 * Pairs a notification's state before and after one save. A null before means it was created, and
 * a null after means it was deleted.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationSaved
{
  public int Id => NotificationBeforeSave?.Id ?? NotificationAfterSave!.Id;

  public NotificationSaved(Notification? notificationBeforeSave, Notification? notificationAfterSave)
  {
    // At least one side must be present, because Id reads from whichever side exists.
    if (notificationBeforeSave == null && notificationAfterSave == null)
      throw new ArgumentNullException(nameof(notificationAfterSave));

    NotificationBeforeSave = notificationBeforeSave;
    NotificationAfterSave = notificationAfterSave;
  }

  public Notification? NotificationBeforeSave { get; }
  public Notification? NotificationAfterSave { get; }
}
