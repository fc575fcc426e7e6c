/*
 * Wraps the Jira data access API with de-duplication, widened date windows and JQL queries built
 * from the application settings. Issue reads first load the de-duplicated projects, then build a
 * JQL string limited to their keys, then stream issues from the API. Worklog reads query one issue
 * key at a time. Write operations turn a Worklog into a request body and forward it with the
 * CyveTor user id. The query builder takes a fresh settings snapshot on each call and returns null
 * when Jira settings are missing, which makes the issue streams end with no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.DataAccess;

public class DataProvider(
    DataAccessApi dataAccessApi,
    GlobalAppSettings appSettings,
    IMultitenancySettings multitenancySettings,
    Oblatix.CyveTor.Server.IE ie,
    Microsoft.Extensions.Logging.ILogger<DataProvider> logger)
{
    private readonly DataAccessApi _dataAccessApi = dataAccessApi;
    private readonly GlobalAppSettings _appSettings = appSettings;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly Oblatix.CyveTor.Server.IE _ie = ie;
    private readonly Microsoft.Extensions.Logging.ILogger<DataProvider> _logger = logger;

    public Task<JiraUser> GeUserDataAsync(string accessToken, string cloudId, CancellationToken cancellationToken)
        => _dataAccessApi.GetUserDataAsync(accessToken, cloudId, cancellationToken);

    public IAsyncEnumerable<Project> GetProjectsAsync(CancellationToken cancellationToken)
    {
        // Keeps the first project seen for each Id, so a project returned twice by the API appears
        // once.
        return _dataAccessApi.GetProjectsAsync(cancellationToken)
            .DistinctBy(p => p.Id);
    }

    /// <summary>
    /// Issue keys are queried one after another. The range is widened by one day on each side, so a
    /// 10th-to-12th request asks the API for the 9th to the 13th. Results are not filtered back to
    /// the original range here.
    /// </summary>
    public async IAsyncEnumerable<Worklog> GetWorklogsAsync(DateOnly from, DateOnly to, HashSet<string> issueKeys,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        foreach(var issueKey in issueKeys)
        {
            await foreach (var workLog in
                _dataAccessApi.GetWorkLogsAsync(from.AddDays(-1), to.AddDays(1), issueKey, cancellationToken)
                        .ConfigureAwait(false)
            )
            {
                yield return WorklogDto.ToWorklog(workLog, issueKey);
            }
        }
    }

    public async IAsyncEnumerable<Issue> GetIssuesAsync([System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken, DateTime? since = null)
    {
        // The whole project list is loaded first because the query builder needs every key to
        // build its single "project in" clause.
        var projects = await GetProjectsAsync(cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
            
        var jql = JiraQueryBuilder(projects, since);
        // A null query means Jira settings are not configured, so the stream ends empty instead of
        // sending a request.
        if (jql == null)
        {
            yield break;
        }

        // Repeated issue Ids are dropped, so each issue is yielded only once.
        await foreach (var issue in  _dataAccessApi.GetIssuesAsync(jql, cancellationToken)
                           .DistinctBy(i => i.Id).WithCancellation(cancellationToken)
                           .ConfigureAwait(false)
        )
        {
            yield return issue;
        }
    }

    public async Task CreateWorkLogAsync(Worklog worklog, int cyveTorUserId,
        CancellationToken cancellationToken)
    {
        var createWorklogRequestBody = CreateWorklogRequestBody.CreateFromWorklog(worklog);
        await _dataAccessApi.CreateWorkLogAsync(worklog.IssueKey, createWorklogRequestBody, cyveTorUserId,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateWorkLogAsync(Worklog worklog, int cyveTorUserId,
        CancellationToken cancellationToken)
    {
        // The Id selects which worklog to update, so a missing Id throws before any request is
        // made.
        if (worklog.Id is null)
        {
            throw new ArgumentNullException(nameof(worklog.Id), "Cannot update worklog without Id");
        }

        var createWorklogRequestBody = CreateWorklogRequestBody.CreateFromWorklog(worklog);
        await _dataAccessApi.UpdateWorkLogAsync(worklog.IssueKey, worklog.Id.Value,
            createWorklogRequestBody, cyveTorUserId, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Deleting also needs the worklog Id; a null Id throws before the API is called.
    /// </summary>
    public async Task DeleteWorkLogAsync(string issueKey, int? worklogId, int cyveTorUserId,
        CancellationToken cancellationToken)
    {
        if (worklogId is null)
        {
            throw new ArgumentNullException(nameof(worklogId), "Cannot delete worklog without Id");
        }
        await _dataAccessApi.DeleteWorkLogAsync(issueKey, worklogId.Value, cyveTorUserId,
            cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<string> GetIssueKeysWithWorklogsForRangeAsync(DateOnly from, DateOnly to,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // There is no project or since filter, so only the resolved, worklog-date and optional
        // assignee clauses apply. Keys are not de-duplicated here.
        var jql = JiraQueryBuilder(null, since: null, from: from.AddDays(-1), to: to.AddDays(1));
        if (jql == null)
        {
            yield break;
        }

        await foreach (var issue in _dataAccessApi.GetIssuesAsync(jql, cancellationToken)
                           .ConfigureAwait(false)
                      )
        {
            yield return issue.Key;
        }

    }

    private string? JiraQueryBuilder(Project[]? projects, DateTime? since = null, DateOnly? from = null,
        DateOnly? to = null)
    {
        var appSettingsSnapshot = _appSettings.GetSnapshot();
        var jiraSettings = appSettingsSnapshot.GetJiraSettings();

        if (jiraSettings == null)
        {
            _logger.LogInformation("Jira settings are not set");
            return null;
        }

        var queryList = new List<string>();

        // The Any check is required because Aggregate without a seed throws on an empty sequence.
        // For keys A and B the clause becomes project in ('A', 'B').
        if (projects != null && projects.Any())
        {
            var projectsIn = "project in (" +
                             projects
                                 .Select(c => "'" + c.Key + "'")
                                 .Aggregate((x, y) => x + ", " + y)
                             + ")";

            queryList.Add(projectsIn);
        }

        if (since != null)
        {
            // The timestamp is quoted and has minute precision.
            queryList.Add($"updated > \"{since:yyyy-MM-dd HH:mm}\"");
        }

        // When ShowResolved is set, ResolvedWithinDays must have a value or .Value throws. With 7
        // days, issues resolved on or after today minus 7 days are kept, along with unresolved
        // issues.
        if (jiraSettings.ShowResolved)
        {
            queryList.Add(
                $"(resolved is empty or resolved >= " +
                $"{Clock.System.DateTimeToday().AddDays(-jiraSettings.ResolvedWithinDays!.Value):yyyy-MM-dd})");
        }
        else
        {
            queryList.Add("resolved is empty");
        }

        if (from != null && to != null)
        {
            // For DateOnly, both the "o" and "O" formats give yyyy-MM-dd.
            var jqlBetweenDates =
                $"worklogDate >= {from:o} " +
                $"and worklogDate <= {to:O}";

            queryList.Add(jqlBetweenDates);
        }
        
        // The assignee filter applies only in multitenant mode with AssignedOnly enabled. The
        // account comes from the Jira user stored for _ie.
        if (_multitenancySettings.Enabled && jiraSettings.AssignedOnly)
        {
            var jiraUser = appSettingsSnapshot.GetJiraUser(_ie);
            queryList.Add($"assignee = '{jiraUser.AccountId}'");
        }

        // Clauses are joined with " and ", then the ordering is appended, for example: resolved is
        // empty and assignee = 'x' ORDER BY createdDate DESC.
        return (queryList.Any()
            ? queryList.Aggregate((x, y) => x + " and " + y)
            : string.Empty) + " ORDER BY createdDate DESC";
    }
}
