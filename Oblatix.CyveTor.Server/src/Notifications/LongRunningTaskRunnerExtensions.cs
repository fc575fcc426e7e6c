/*
 * Starts a job for one user with an in-progress notification that has no URL and no cancel key; no
 * single-instance key is passed, so several such jobs may run at once.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public static class LongRunningTaskRunnerExtensions
{
	public static void StartAndForget(this LongRunningTaskRunner runner, int userId, string notificationKey, string inProgressNotificationTranslationKey, string? errorContentTranslationKey, IReadOnlyDictionary<string, string> translationValues, Func<CancellationToken, Task> executeAsync)
	{
		var notification = CreateNotification.UserInProgress(userId, notificationKey, null, null, inProgressNotificationTranslationKey, errorContentTranslationKey, translationValues);
		
		runner.StartAndForget(notification, executeAsync);
	}
}
