/*
 * Relays notification saves to clients. Once Start subscribes, each notification in a saved batch
 * sends a "notificationsSaved" event to its user. Start may be called only once; a second call
 * throws InvalidOperationException. Dispose ends the subscription, and it does nothing if Start
 * never ran.
 */
using Oblatix.CyveTor.Server.ClientEvents;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationsSavedService : IDisposable {
	private readonly ClientEventSender _clientEventSender;
	private readonly IObservable<NotificationsSaved> _notificationsSavedObservable;
	private IDisposable? _notificationsSavedSubscription;

	public NotificationsSavedService(ClientEventSender clientEventSender, IObservable<NotificationsSaved> notificationsSavedObservable) {
		_clientEventSender = clientEventSender;
		_notificationsSavedObservable = notificationsSavedObservable;
	}

	public void Start() {
		if (_notificationsSavedSubscription is not null) {
			throw new InvalidOperationException("NotificationsSavedService already started");
		}

		_notificationsSavedSubscription = _notificationsSavedObservable.Subscribe(OnNotificationsSaved);
	}

	private void OnNotificationsSaved(NotificationsSaved notificationsSaved) {
		foreach (var notificationSaved in notificationsSaved.Notifications) {
			// Prefers the user from the state before the save and falls back to the state after
			// when there is none. A batch holding several notifications for one user sends that
			// user one event per notification.
			int userId = notificationSaved.NotificationBeforeSave?.UserId ?? notificationSaved.NotificationAfterSave.UserId;

			_clientEventSender.SendAndForget(userId, "notificationsSaved");
		}
	}

	public void Dispose() {
		_notificationsSavedSubscription?.Dispose();
	}
}
