/*
 * Maps a stored notification to the record sent to clients. Every field is copied as is, except
 * that the content translation key and its values become translated text.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public record NotificationViewModel(
    int Id,
    int UserId,
    string Key,
    NotificationType Type,
    string Content,
    string? Url,
    string? CancelKey,
    bool IsNew,
    DateTime CreatedUtcTime,
    DateTime UpdatedUtcTime)
{
    public static NotificationViewModel Create(Notification notification, Translation translation)
    {
        // Translated content comes from the shared extension, so a missing key shows the raw key,
        // and each placeholder key found in the text is swapped for its value.
        var content = NotificationExtensions.GetTranslatedMessageFromValues(translation, notification.ContentTranslationKey, notification.TranslationValues);
        
        return new NotificationViewModel(
            notification.Id,
            notification.UserId,
            notification.Key,
            notification.Type,
            content,
            notification.Url,
            notification.CancelKey,
            notification.IsNew,
            notification.CreatedUtcTime,
            notification.UpdatedUtcTime);
    }
}
