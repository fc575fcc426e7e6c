/*
 * Tracks, per key, a linked cancellation token source and the task running under it, so a keyed
 * job can be cancelled by key and its entries removed when it ends. CreateCancellationToken
 * reserves a key first, and TaskStarted then binds that key to its task. Task completion or
 * CancelTaskAsync clears both entries. Every dictionary access happens under one lock.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public class LongRunningTaskCancellationManager
{
	private readonly Dictionary<string, CancellationTokenSource> _cancellationTokenSources = new();
	private readonly Dictionary<string, Task> _startedTasks = new();
	private readonly Lock _syncRoot = new();

	public CancellationToken CreateCancellationToken(string key, CancellationToken runnerCancellationToken)
	{
		lock (_syncRoot)
		{
			if (_cancellationTokenSources.ContainsKey(key))
			{
				// A key holds at most one token source at a time; the runner turns this exception
				// into TaskAlreadyRunningException.
				throw new CancellationTokenAlreadExistsException("Cancellation token '" + key + "' already exists");
			}

			// Linked to the runner's token, so stopping the runner also cancels this key's token.
			var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(runnerCancellationToken);
			_cancellationTokenSources.Add(key, cancellationTokenSource);

			return cancellationTokenSource.Token;
		}
	}

	public void RemoveCancellationToken(string key)
	{
		lock (_syncRoot)
		{
			if (_cancellationTokenSources.TryGetValue(key, out var cts))
			{
				RemoveAndDisposeCancellationTokenSource(key, cts);
			}
		}
	}

	public void TaskStarted(string key, Task task)
	{
		lock (_syncRoot)
		{
			if (!_cancellationTokenSources.ContainsKey(key))
			{
				throw new InvalidOperationException("Cancellation token '" + key + "' does not exist");
			}

			if (!_startedTasks.TryAdd(key, task))
			{
				throw new InvalidOperationException("Task '" + key + "' already started");
			}

			var cts = _cancellationTokenSources[key];
			// The continuation keeps this exact source, so a task that finishes after its key was
			// re-registered will not remove the newer source.
			task.ContinueWith(_ => OnTaskCompleted(key, task, cts));
		}
	}

	public async Task CancelTaskAsync(string key)
	{
		Task task;
		lock (_syncRoot)
		{
			if (!_cancellationTokenSources.TryGetValue(key, out var cts))
			{
				return;
			}

			cts.Cancel();
			// The source is dropped at once, so the key can be reserved again before the cancelled
			// task has finished.
			RemoveAndDisposeCancellationTokenSource(key, cts);

			if (!_startedTasks.TryGetValue(key, out task!))
			{
				return;
			}
		}

		// Waits until the task ends, whatever its outcome, then clears its entry; the source
		// argument is null because it was already disposed above.
		await task.ContinueWith(_ => OnTaskCompleted(key, task, null));
	}

	private void OnTaskCompleted(string key, Task task, CancellationTokenSource? cts)
	{
		lock (_syncRoot)
		{
			if (cts != null && _cancellationTokenSources.TryGetValue(key, out var currentCts) && currentCts == cts)
			{
				RemoveAndDisposeCancellationTokenSource(key, cts);
			}

			if (_startedTasks.TryGetValue(key, out var currentTask) && currentTask == task)
			{
				_startedTasks.Remove(key);
			}
		}
	}

	private void RemoveAndDisposeCancellationTokenSource(string key, CancellationTokenSource cancellationTokenSource)
	{
		// Callers already hold this lock on the same thread; the nested lock re-enters it.
		lock (_syncRoot)
		{
			_cancellationTokenSources.Remove(key);
			cancellationTokenSource.Dispose();
		}
	}
}
