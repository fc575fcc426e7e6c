/*
 * Runs the recurring background refresh of externally sourced teams through an AsyncTaskScheduler
 * that calls back into OnRefreshExternalSourceTeams. Schedule stores a one-shot force flag, and
 * the next run reads and clears it before picking the age threshold. The run drains the refresh
 * service's sequence, and then always asks for a run one hour later unless its own token was
 * cancelled.
 */
using Oblatix.CyveTor.Shared;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamRefreshScheduler
{
	private static readonly TimeSpan MinRefreshAge = TimeSpan.FromDays(1);
	private readonly ILogger<ExternalSourceTeamRefreshScheduler> _logger;
	private readonly ExternalSourceTeamRefreshService _teamRefreshService;
	private readonly AsyncTaskScheduler _taskScheduler;

	public ExternalSourceTeamRefreshScheduler(ILogger<ExternalSourceTeamRefreshScheduler> logger,
		ExternalSourceTeamRefreshService teamRefreshService)
	{
		_logger = logger;
		_teamRefreshService = teamRefreshService;

		_taskScheduler = new(OnRefreshExternalSourceTeams);
	}

	/// <summary>
	/// Read and reset by the next callback only, so a forced refresh covers a single run.
	/// </summary>
	private bool _forceAllOnNextRefresh;

	public Task StopAsync() => _taskScheduler.StopAsync();

	public void Schedule(TimeSpan time, bool forceAll = false)
	{
		_forceAllOnNextRefresh = forceAll;
		_taskScheduler.Schedule(time);
	}

	private async Task<TimeSpan?> OnRefreshExternalSourceTeams(CancellationToken cancellationToken)
	{
		using var _ = Shared.Profiling.Profiler.NewTask(nameof(ExternalSourceTeamRefreshScheduler) + "." + nameof(OnRefreshExternalSourceTeams));
		try
		{
			// Forced runs pass a zero age threshold instead of one day.
			TimeSpan minRefreshAge = _forceAllOnNextRefresh ? TimeSpan.Zero : MinRefreshAge;
			_forceAllOnNextRefresh = false;
			// LastOrDefaultAsync enumerates the whole async sequence, so every team is refreshed
			// before the callback returns.
			await _teamRefreshService.RefreshAllTeamsAsync(minRefreshAge, cancellationToken).LastOrDefaultAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
		{
			// Only cancellation from this run's token ends here; other cancellations are logged
			// below.
			return null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, ex.Message);
		}

		// Reached after success or a logged failure.
		return TimeSpan.FromHours(1);
	}
}
