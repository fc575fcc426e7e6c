/*
 * Starts notification housekeeping at startup. A timer calls CollectGarbageAsync with false once a
 * day, one run with true starts immediately, and the saved-notification relay is started. All runs
 * share a cancellation source linked to the startup token; StopAsync cancels it and then stops the
 * long-running task runner. StartAsync must run before StopAsync or the timer callback, because
 * both dereference the source it creates.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;
using System.Timers;

namespace Oblatix.CyveTor.Server.Notifications;

public class NotificationStartupService : IStartupService {
	private readonly NotificationService _notificationService;
	private readonly NotificationsSavedService _notificationsSavedService;
	private readonly LongRunningTaskRunner _longRunningTaskRunner;
	private readonly ILogger<NotificationStartupService> _logger;
	private CancellationTokenSource? _cancellationTokenSource;
	private System.Timers.Timer? _notificationTimer;
	/// <summary>
	/// One day in milliseconds (24 × 60 × 60 × 1000 = 86,400,000), the unit System.Timers.Timer
	/// takes.
	/// </summary>
	private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;

	public NotificationStartupService(NotificationService notificationService, NotificationsSavedService notificationsSavedService,
			LongRunningTaskRunner longRunningTaskRunner, 
			ILoggerFactory loggerFactory) {

		_notificationService = notificationService;
		_notificationsSavedService = notificationsSavedService;
		_longRunningTaskRunner = longRunningTaskRunner;
		_logger = loggerFactory.CreateLogger<NotificationStartupService>();
	}

	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) {
		_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		_notificationTimer = new System.Timers.Timer(_checkInterval);
		_notificationTimer.Elapsed += NotificationTimer_Elapsed;
		_notificationTimer.Start();

		_notificationService.CollectGarbageAsync(true, _cancellationTokenSource.Token).Forget();
		_notificationsSavedService.Start();

		return Task.FromResult(StartupServiceStartResult.Completed);
	}

	public async Task StopAsync(CancellationToken cancellationToken) {
		await _cancellationTokenSource!.CancelAsync().ConfigureAwait(false);
		await _longRunningTaskRunner.StopAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// The task is forgotten, so this catch only sees exceptions thrown synchronously when the call
	/// starts. Failures inside the running task never reach it.
	/// </summary>
	private void NotificationTimer_Elapsed(object? sender, ElapsedEventArgs e) {
		try {
			_notificationService.CollectGarbageAsync(false, _cancellationTokenSource!.Token).Forget();
		} catch (Exception e1) {
			_logger.LogError(e1, "Error while deleting old notifications");
		}
	}
}
