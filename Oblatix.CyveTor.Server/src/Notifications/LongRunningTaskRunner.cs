/*
 * Runs fire-and-forget background jobs that report through notifications. An in-progress
 * notification is posted, the job runs, then the same notification is posted again as success,
 * canceled or error. A job given a single-instance key reserves that key in the cancellation
 * manager, so only one job per key runs and it can be cancelled by key. All jobs share one runner
 * token: StopAsync cancels it and waits for running jobs, and ContinueAsync creates a fresh one so
 * new jobs are accepted again.
 */
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Notifications;

public class LongRunningTaskRunner
{
	private readonly LongRunningTaskCancellationManager _cancellationManager;
	private readonly NotificationService _notificationService;
	private readonly ILogger<LongRunningTaskRunner> _logger;

	private readonly Lock _syncRoot = new();
	private readonly HashSet<Task> _runningTasks = [];
	/// <summary>
	/// Null means stopped; StartAndForget refuses new work while it is null.
	/// </summary>
	private CancellationTokenSource? _cancellationTokenSource = new();
	/// <summary>
	/// Keeps StopAsync and ContinueAsync from running at the same time; it is an async lock because
	/// StopAsync awaits while holding it.
	/// </summary>
	private readonly AsyncLock _startStopLock = new();

	public LongRunningTaskRunner(
		LongRunningTaskCancellationManager cancellationManager,
		NotificationService notificationService,
		ILogger<LongRunningTaskRunner> logger)
	{
		_cancellationManager = cancellationManager;
		_notificationService = notificationService;
		_logger = logger;
	}

	public async Task StopAsync()
	{
		using var _ = Profiler.Task("LongRunningTaskRunner.StopAsync");
		
		using var _2 = await _startStopLock.LockAsync().ConfigureAwait(false);
		Task[] remainingTasks;

		lock (_syncRoot)
		{
			if (_cancellationTokenSource == null)
			{
				return;
			}

			_cancellationTokenSource.Cancel();
			// Cleared inside the lock, so no later StartAndForget can attach a job to the
			// cancelled token.
			_cancellationTokenSource = null;

			// Snapshot taken under the lock because continuations remove finished tasks from the
			// set at the same time.
			remainingTasks = _runningTasks.ToArray();
		}
		
		await Task.WhenAll(remainingTasks);
	}

	public async Task ContinueAsync()
	{
		using var _ = Profiler.Task("LongRunningTaskRunner.ContinueAsync");

		using var _2 = await _startStopLock.LockAsync().ConfigureAwait(false);
		
		lock (_syncRoot)
		{
			// A new source is created only when stopped; calling this while running keeps the
			// current token.
			_cancellationTokenSource ??= new CancellationTokenSource();
		}
	}

	public void StartAndForget(CreateNotification inProgressNotification, Func<CancellationToken, Task> executeAsync) => StartAndForget(null, inProgressNotification, executeAsync);

	public void StartAndForget(string? singleInstanceKey, CreateNotification inProgressNotification, Func<CancellationToken, Task> executeAsync)
	{
		lock (_syncRoot)
		{
			if (_cancellationTokenSource == null)
			{
				throw new InvalidOperationException("LongRunningTaskRunner is stopped");
			}

			CancellationToken cancellationToken;

			if (singleInstanceKey == null)
			{
				cancellationToken = _cancellationTokenSource.Token;
			}
			else
			{
				try
				{
					cancellationToken = _cancellationManager.CreateCancellationToken(singleInstanceKey, _cancellationTokenSource.Token);
				}
				catch (CancellationTokenAlreadExistsException ex)
				{
					throw new TaskAlreadyRunningException("Task '" + singleInstanceKey + "' already running", ex);
				}
			}

			var runTask = RunAsync(singleInstanceKey, inProgressNotification, executeAsync, cancellationToken);
			// The removal continuation also takes this lock, so even if runTask has already
			// finished, Remove cannot run before this Add.
			_runningTasks.Add(runTask);
			runTask.ContinueWith(t =>
			{
				lock (_syncRoot)
				{
					_runningTasks.Remove(t);
				}
			}, TaskScheduler.Default);
		}
	}

	private async Task RunAsync(string? singleInstanceKey, CreateNotification inProgressNotification, Func<CancellationToken, Task> executeAsync, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("LongRunningTaskRunner.RunAsync");
		
		var taskCompleted = false;
		try
		{
			// If this throws, the job never starts; the outer catch blocks log it, and the generic
			// one also releases the key.
			await _notificationService.CreateAsync(inProgressNotification, cancellationToken);

			try
			{
				Task task;
				try
				{
					task = executeAsync(cancellationToken);
				}
				catch
				{
					if (singleInstanceKey != null)
					{
						_cancellationManager.RemoveCancellationToken(singleInstanceKey);
					}
					throw;
				}
				if (singleInstanceKey != null)
				{
					// Registered only after executeAsync returns; a synchronous throw from it
					// releases the key above instead.
					_cancellationManager.TaskStarted(singleInstanceKey, task);
				}
				await task.ConfigureAwait(false);
				// Set before the success notification, so the outer log shows whether the job
				// itself finished when only the notification failed.
				taskCompleted = true;
				// Outcome notifications use CancellationToken.None so they are still posted after
				// the job's token was cancelled; CancelKey is cleared since nothing is left to
				// cancel.
				await _notificationService.CreateAsync(inProgressNotification with {Type = NotificationType.Success, CancelKey = null}, System.Threading.CancellationToken.None);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				await _notificationService.CreateAsync(inProgressNotification with { Type = NotificationType.Canceled, CancelKey = null}, System.Threading.CancellationToken.None);
				return;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error executing long-running task '{notification}'", inProgressNotification.Key);
				await _notificationService.CreateAsync(inProgressNotification with
				{
					Type = NotificationType.Error,
					Url = Urls.Message(ex.ToString(), UrlMessageType.Error)
				}, System.Threading.CancellationToken.None);
				return;
			}
		}
		catch (InvalidOperationException ex)
		{
			_logger.LogError(ex, "Error starting task '{notification}'", inProgressNotification.Key);
		}
		catch (Exception ex)
		{
			// Releases the key after a notification failure, so a later job with the same key can
			// start.
			if (singleInstanceKey != null)
			{
				_cancellationManager.RemoveCancellationToken(singleInstanceKey);		
			}
			_logger.LogError(ex, "Error creating notification for long-running task '{notification}'. Task completed: {taskCompleted}", inProgressNotification.Key, taskCompleted);
		}
	}
}
