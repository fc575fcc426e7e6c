/*
 * Runs the Jira sync on an AsyncTaskScheduler whose callback returns the delay before the next
 * run. Start queues a first run one minute out only when a Jira configuration exists and syncing
 * is enabled. Each run checks again whether syncing is enabled, then syncs and returns two hours.
 * An error returns one minute, while a disabled sync or a cancellation by the scheduler's own
 * token returns null. Syncing counts as enabled whenever multitenancy is on or the global Jira
 * settings set SyncToJira.
 */
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Sync;

public class SyncScheduler : IPluginScheduler
{
	private readonly ILogger<SyncScheduler> _logger;
	private readonly SyncService _syncService;
	private readonly AsyncTaskScheduler _taskScheduler;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IE _ie;
	private readonly IMultitenancySettings _multitenancySettings;

	public SyncScheduler(
		ILogger<SyncScheduler> logger,
		SyncService syncService,
		GlobalAppSettings globalAppSettings,
		IE ie, IMultitenancySettings multitenancySettings)
	{
		_logger = logger;
		_syncService = syncService;
		_globalAppSettings = globalAppSettings;
		_ie = ie;
		_multitenancySettings = multitenancySettings;
		// The scheduler is created here with ProcessRequestsAsync as its callback, and each
		// TimeSpan? that callback returns is handed back to it.
		_taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
	}

	public void Start()
	{
		// Both a Jira configuration (read through _ie) and enabled syncing are required; otherwise
		// nothing is scheduled at startup.
		if(_globalAppSettings.GetSnapshot(null, false).GetJiraConfiguration(_ie) == null || !ShouldSyncToJira())
			return;
		Schedule(TimeSpan.FromMinutes(1));
	}

	/// <summary>
	/// Unlike Start, this public overload checks neither configuration nor settings and always
	/// queues a run one minute out.
	/// </summary>
	public void Schedule()
	{
		_taskScheduler.Schedule(TimeSpan.FromMinutes(1));
	}

	private void Schedule(TimeSpan time)
	{
		_taskScheduler.Schedule(time);
	}

	public Task Stop()
	{
		return _taskScheduler.StopAsync();
	}

	private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
	{
		try
		{
			using (Profiler.NewTask("JiraScheduler"))
			{
				if (!ShouldSyncToJira())
					return null;

				await _syncService.SyncActivitiesToJira(cancellationToken);
				
				return TimeSpan.FromHours(2);
			}
		}
		catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
		{
			return null;
		} 
		catch (Exception e)
		{
			_logger.LogError(e, "Error processing requests");
			return TimeSpan.FromMinutes(1);
		}
	}

	private bool ShouldSyncToJira()
	{
		// Multitenancy turns syncing on regardless of settings; when no Jira settings exist,
		// SyncToJira counts as false.
		return _multitenancySettings.Enabled ||
				(_globalAppSettings.GetSnapshot(null, false).GetJiraSettings()?.SyncToJira ?? false);
	}
}
