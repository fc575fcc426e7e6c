/*
 * Runs the Asana tag-combination update as a recurring background job. The constructor hands
 * ProcessRequestsAsync to an AsyncTaskScheduler. Start queues the first run one minute out, but
 * only once the Asana configuration has a client secret, and Stop awaits the scheduler's shutdown.
 * Each run calls the updater and returns a span to the scheduler: one hour when the updater
 * reports true, one minute when it reports false or throws, and null on cancellation.
 */
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Asana.Settings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

public class AsanaTagCombinationsScheduler : IPluginScheduler
{
	private readonly AsanaTagCombinationsUpdater _tagCombinationsUpdater;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IE _ie;
	private readonly ILogger<AsanaTagCombinationsScheduler> _logger;
	private readonly AsyncTaskScheduler _taskScheduler;

	public AsanaTagCombinationsScheduler(AsanaTagCombinationsUpdater tagCombinationsUpdater,
		ILogger<AsanaTagCombinationsScheduler> logger,
		GlobalAppSettings globalAppSettings,
		IE ie)
	{
		_tagCombinationsUpdater = tagCombinationsUpdater;
		_logger = logger;
		_globalAppSettings = globalAppSettings;
		_ie = ie;
		_taskScheduler = new(ProcessRequestsAsync);
	}

	public void Schedule() => _taskScheduler.Schedule(TimeSpan.FromMinutes(1));

	private void Schedule(TimeSpan time) => _taskScheduler.Schedule(time);

	#region Implementation of IPluginScheduler

	public void Start()
	{
		if (_globalAppSettings.GetSnapshot()
			    .GetAsanaConfiguration(_ie)?.ClientSecret == null)
		{
			// configuration is still not set exit
			return;
		}

		Schedule(TimeSpan.FromMinutes(1));
	}

	public Task Stop() => _taskScheduler.StopAsync();

	#endregion

	private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
	{
		try
		{
			using (Profiler.NewTask($"{nameof(AsanaTagCombinationsScheduler)}"))
			{
				var configured =
					await _tagCombinationsUpdater.UpdateAsanaTasksAsync(cancellationToken)
						.ConfigureAwait(false);
				return configured ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
			}
		}
		catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
		{
			// Only cancellation of this run's own token yields null; any other
			// OperationCanceledException is caught below, logged and retried after a minute.
			return null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error processing requests");
			return TimeSpan.FromMinutes(1);
		}
	}
}
