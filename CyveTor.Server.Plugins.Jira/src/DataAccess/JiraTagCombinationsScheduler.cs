/*
 * Runs JiraTagCombinationsUpdater's full update repeatedly through an AsyncTaskScheduler built
 * around ProcessRequestsAsync. Start queues the first run one minute out only when a Jira
 * configuration with a client secret exists, while Schedule queues one without that check. Stop
 * awaits the scheduler's StopAsync. Each run returns a delay chosen from the update's outcome, or
 * null when cancelled.
 */
using System;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Server.Plugins.Jira.DataAccess
{
	public class JiraTagCombinationsScheduler : IPluginScheduler
	{
		private readonly JiraTagCombinationsUpdater _tagCombinationsUpdater;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly IE _ie;
		private readonly ILogger<JiraTagCombinationsScheduler> _logger;
		private readonly AsyncTaskScheduler _taskScheduler;

		public JiraTagCombinationsScheduler(
			JiraTagCombinationsUpdater tagCombinationsUpdater,
			GlobalAppSettings globalAppSettings,
			IE ie,
			ILogger<JiraTagCombinationsScheduler> logger)
		{
			_tagCombinationsUpdater = tagCombinationsUpdater;
			_globalAppSettings = globalAppSettings;
			_ie = ie;
			_logger = logger;
			_globalAppSettings = globalAppSettings;
			_ie = ie;
			_taskScheduler = new AsyncTaskScheduler(ProcessRequestsAsync);
		}

		public void Schedule()
		{
			_taskScheduler.Schedule(TimeSpan.FromMinutes(1));
		}

		private void Schedule(TimeSpan time)
		{
			_taskScheduler.Schedule(time);
		}

		public void Start()
		{
			var configuration = _globalAppSettings.GetSnapshot()
				.GetJiraConfiguration(_ie);
			// With no configuration or no client secret nothing is queued here, so no update runs
			// unless Schedule is called.
			if (configuration?.ClientSecret == null)
			{
				return;
			}
			Schedule(TimeSpan.FromMinutes(1));
		}

		public Task Stop()
		{
			return _taskScheduler.StopAsync();
		}

		private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
		{
			try
			{
				using (Profiler.NewTask("JiraTagCombinationsScheduler"))
				{
					var getSuccessfully = await _tagCombinationsUpdater.UpdateJiraIssuesAsync(cancellationToken)
						.ConfigureAwait(false);
					// A true result from the updater gives a one-hour delay and false gives one
					// minute.
					return getSuccessfully ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
				}
			}
			catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
			{
				// Scheduler was stopped
				return null;
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error processing requests");
				// Any other failure is logged and mapped to the same one-minute delay as a false
				// result; only cancellation through this run's own token gives null.
				return TimeSpan.FromMinutes(1);
			}
		}
	}
}
