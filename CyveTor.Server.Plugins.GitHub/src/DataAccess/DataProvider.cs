/*
 * Wraps DataAccessApi for the GitHub plugin: repository and user lookups pass straight through.
 * Issues come from a shared private iterator that merges open issues with, optionally, closed
 * ones, then filters them by the configured repository ids. It reads a fresh settings snapshot
 * each time the stream is enumerated.
 */
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using System.Runtime.CompilerServices;
 
namespace CyveTor.Server.Plugins.GitHub.DataAccess;
public class DataProvider
{
    private readonly DataAccessApi _dataAccessApi;
    private readonly GlobalAppSettings _globalAppSettings;

    public DataProvider(DataAccessApi dataAccessApi, GlobalAppSettings globalAppSettings)
    {
        _dataAccessApi = dataAccessApi;
        _globalAppSettings = globalAppSettings;
    }

    public IAsyncEnumerable<Repository> GetRepositoriesAsync(CancellationToken cancellationToken)
    {
        return _dataAccessApi.GetRepositoriesAsync(cancellationToken);
    }

    public Task<Assignee?> GeUserDataAsync(string accessToken, CancellationToken cancellationToken)
    {
        return _dataAccessApi.GetUserDataAsync(accessToken, cancellationToken);
    }

    public IAsyncEnumerable<Issue> GetIssueForSelectedRepositoriesForAllAsync(CancellationToken cancellationToken)
    {
        // default for DateTime? is null, so open issues have no time limit and closed issues fall
        // back to the ClosedWithinDays window.
        return GetIssueForSelectedRepositoriesAsync(default, cancellationToken);
    }

    public IAsyncEnumerable<Issue> GetIssueForSelectedRepositoriesForAllForLastHourAsync(CancellationToken cancellationToken)
    {
        // The UTC cutoff, one hour back, is fixed when this method is called.
        return GetIssueForSelectedRepositoriesAsync(DateTime.UtcNow.AddHours(-1), cancellationToken);
    }

    private async IAsyncEnumerable<Issue> GetIssueForSelectedRepositoriesAsync(DateTime? since, [EnumeratorCancellation]CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var settings = snapshot.GetGitHubSettings();
        if (settings is null)
        {
            yield break;
        }

        var issues = _dataAccessApi
            .GetOpenIssuesForAllAsync(since, cancellationToken);
        // Closed issues are added only when ShowClosed is true and ClosedWithinDays has a value,
        // and they follow all open issues.
        if (settings is { ShowClosed: true, ClosedWithinDays: {} days })
        {
            // With no since, the window reaches one extra day back: ClosedWithinDays 7 gives now
            // minus 8 days.
            var sinceParam = since ?? (Oblatix.CyveTor.Shared.TimeProviders.Clock.System
                .DateTimeNow().AddDays(-days-1));
            var closedIssues = _dataAccessApi
                .GetClosedIssuesForAllAsync(sinceParam, cancellationToken);
            issues = issues.Concat(closedIssues);
        }
        // A null or empty id list means no filter; otherwise the filter applies to open and closed
        // issues alike.
        if (settings.RepositoryIds is { Length: > 0 } repositoryIds)
        {
            var repositories = repositoryIds.ToHashSet();
            issues = issues.Where(issue => repositories.Contains(issue.Repository.Id));
        }

        await foreach (var issue in issues.ConfigureAwait(false))
        {
            yield return issue;
        }
    }
}
