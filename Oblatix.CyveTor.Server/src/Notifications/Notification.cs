/*
 * Holds one user's notification as an immutable record: CreateNew builds an unsaved instance, and
 * Update returns a new copy carrying the changed content instead of altering the existing one.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Notifications;

public record Notification(
    int Id,
    int UserId,
    string Key,
    NotificationType Type,
    string ContentTranslationKey,
    string? ErrorContentTranslationKey,
    string? Url,
    string? CancelKey,
    bool IsNew,
    IReadOnlyDictionary<string, string> TranslationValues,
    DateTime CreatedUtcTime,
    DateTime UpdatedUtcTime,
    RandomSequence? Timestamp)
{
    /// <summary>
    /// Id starts at 0 and Timestamp at null; the created and updated times come from two separate
    /// clock reads, so they can differ slightly.
    /// </summary>
    public static Notification CreateNew(int userId, string key, NotificationType type, string contentTranslationKey, string? errorContentTranslationKey, string? url, string? cancelKey, IReadOnlyDictionary<string, string> translationValues)
        => new(0, userId, key, type, contentTranslationKey, errorContentTranslationKey, url, cancelKey, true, translationValues, Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow(), Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow(), null);

    /// <summary>
    /// Keeps the identity, key, cancel key, creation time and Timestamp, marks the notification new
    /// again, and refreshes only the updated time.
    /// </summary>
    public Notification Update(NotificationType type, string contentTranslationKey, string? errorContentTranslationKey, string? url, bool canCancelLongTask, IReadOnlyDictionary<string, string> translationValues)
        => new (Id, UserId, Key, type, contentTranslationKey, errorContentTranslationKey, url, CancelKey, true, translationValues, CreatedUtcTime, Oblatix.CyveTor.Shared.TimeProviders.Clock.DateTimeUtcNow(), Timestamp);
}
