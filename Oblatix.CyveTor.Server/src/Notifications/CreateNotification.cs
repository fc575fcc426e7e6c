/*
 * Describes a notification to create, either for one user or system-wide, with a translation key
 * and values for its text. The factory methods set the user/system flag and leave empty the fields
 * that case does not use.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public record CreateNotification(
	int? UserId,
	bool IsSystem,
	string? Key,
	NotificationType Type,
	string? Url,
	string? CancelKey,
	string ContentTranslationKey,
	string? ErrorContentTranslationKey,
	IReadOnlyDictionary<string, string> TranslationValues)
{
	public static CreateNotification User(
		int userId,
		string key,
		NotificationType type,
		string url,
		string contentTranslationKey,
		IReadOnlyDictionary<string, string>? translationValues = null)
	{
		// A null translationValues becomes an empty dictionary, so a notification built through
		// User always has a dictionary.
		return new CreateNotification(userId, false, key, type, url, null, contentTranslationKey, null, translationValues ?? new Dictionary<string, string>());
	}

	public static CreateNotification UserInProgress(
		int userId,
		string key,
		string? url,
		string? cancelKey,
		string contentTranslationKey,
		string? errorContentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues)
	{
		// Type is fixed to InProgress; the runner later copies this record with a different Type
		// and CancelKey to report how the job ended.
		return new CreateNotification(userId, false, key, NotificationType.InProgress, url, cancelKey, contentTranslationKey, errorContentTranslationKey, translationValues);
	}

	public static CreateNotification System(
		string key,
		NotificationType type,
		string url,
		string contentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues = null)
	{
		return new CreateNotification(null, true, key, type, url, null, contentTranslationKey, null, translationValues);
	}
}
