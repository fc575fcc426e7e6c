/*
 * Runs the GitHub tag-combination update repeatedly through an AsyncTaskScheduler whose callback
 * decides the delay before the next run. Start schedules the first run a minute out only when the
 * GitHub configuration has a client secret, while the public Schedule does so unconditionally.
 * Stop returns the scheduler's StopAsync task.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using CyveTor.Server.Plugins.GitHub.DataAccess;
using CyveTor.Server.Plugins.GitHub.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub;
public class GitHubTagCombinationsScheduler : IPluginScheduler
{
    private readonly ILogger<GitHubTagCombinationsScheduler> _logger;
    private readonly GitHubTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly AsyncTaskScheduler _taskScheduler;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IE _ie;

    public GitHubTagCombinationsScheduler(
        ILogger<GitHubTagCombinationsScheduler> logger,
        GitHubTagCombinationsUpdater tagCombinationsUpdater,
        GlobalAppSettings globalAppSettings,
        IE ie)
    {
        _logger = logger;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _globalAppSettings = globalAppSettings;
        _ie = ie;

        // ProcessRequestsAsync is the callback; the TimeSpan it returns sets the next interval.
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

    public Task Stop()
    {
        return _taskScheduler.StopAsync();
    }

    public void Start()
    {
        var configuration = _globalAppSettings.GetSnapshot().GetGitHubConfiguration(_ie);
        var clientSecret = configuration?.ClientSecret;
        if (clientSecret is null)
        {
            return;
        }

        Schedule(TimeSpan.FromMinutes(1));
    }

    private async Task<TimeSpan?> ProcessRequestsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var _ = Profiler.NewTask("GithubTagCombinationsScheduler");
            
            var weekOfData = await _tagCombinationsUpdater.UpdateGitHubTasksAsync(cancellationToken).ConfigureAwait(false);
            // A true result from the updater stretches the interval to one hour; false retries
            // after one minute.
            return weekOfData ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);
        }
        catch (OperationCanceledException ex) when(ex.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing requests");
        }

        // Reached only after a logged failure, so errors retry in one minute.
        return TimeSpan.FromMinutes(1);
    }
}
