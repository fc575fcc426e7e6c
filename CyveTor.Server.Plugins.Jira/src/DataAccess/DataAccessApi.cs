/*
 * Wraps Jira Cloud REST calls for the plugin: reading the signed-in user, paging through projects
 * and JQL search results, and listing, creating, updating and deleting worklogs on an issue. Every
 * public method goes through the private SendAsync, which picks credentials, builds the full
 * gateway URL from app settings, sends the request with a bearer token and returns the raw
 * response body as a string. Callers deserialize that body with the shared JSON options and map
 * the DTOs to plugin models. A failed status first raises a system notification keyed by status
 * code, then throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.Jira.Authentication;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Notifications;

namespace CyveTor.Server.Plugins.Jira.DataAccess;

public class DataAccessApi
{
    private readonly ServerAuthenticationService _serverAuthenticationService;

    private readonly IHttpClientFactory _httpClientFactory;

    private readonly NotificationService _notificationService;

    private readonly GlobalAppSettings _appSettings;

    public DataAccessApi(
        ServerAuthenticationService serverAuthenticationService,
        IHttpClientFactory httpClientFactory,
        NotificationService notificationService,
        GlobalAppSettings appSettings
    )
    {
        _appSettings = appSettings;
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Passes both accessToken and cloudId, so SendAsync builds Credentials from them directly and
    /// never asks the server authentication service.
    /// </summary>
    public async Task<JiraUser> GetUserDataAsync(
        string accessToken,
        string cloudId,
        CancellationToken cancellationToken
    )
    {
        string? response = await SendAsync(
                HttpMethod.Get,
                "/rest/api/3/myself",
                cancellationToken,
                accessToken,
                cloudId
            )
            .ConfigureAwait(false);
        if (response is null)
        {
            throw new HttpRequestException("No response from Jira");
        }
        JiraUserDto? dto = JsonSerializer.Deserialize<JiraUserDto>(
            response,
            JsonOptions.Default
        );
        // A body that deserializes to null throws, and the raw body is put into the message for
        // diagnosis.
        return dto is null
            ? throw new HttpRequestException("Could not parse user from " + response)
            : JiraUserDto.ToJiraUser(dto);
    }

    /// <summary>
    /// Pages lazily: each page is fetched only when the caller has consumed the previous page's
    /// projects, and cancellation flows through the enumerator's token.
    /// </summary>
    public async IAsyncEnumerable<Project> GetProjectsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken cancellationToken
    )
    {
        // Starts from a relative path; later pages use the NextPage value as returned, which
        // SendAsync sends unchanged when it is already an absolute URI.
        string? requestUrl = "/rest/api/3/project/search";

        do
        {
            string? response = await SendAsync(
                    HttpMethod.Get,
                    requestUrl,
                    cancellationToken
                )
                .ConfigureAwait(false);

            if (response is null)
            {
                throw new HttpRequestException("No response from Jira");
            }

            JiraResponse<ProjectDto>? dto =
                JsonSerializer.Deserialize<JiraResponse<ProjectDto>>(
                    response,
                    JsonOptions.Default
                );

            // A body that deserializes to null ends the sequence quietly rather than throwing,
            // unlike GetUserDataAsync.
            if (dto is null)
            {
                break;
            }

            // The next URL is settled before this page's projects are yielded, so the loop ends
            // when IsLast is true, when NextPage is null, or when a body fails to parse.
            requestUrl = dto.IsLast ? null : dto.NextPage;

            foreach (ProjectDto project in dto.Values)
            {
                yield return ProjectDto.ToProject(project);
            }
        } while (requestUrl is not null);
    }

    public async IAsyncEnumerable<WorklogDto> GetWorkLogsAsync(
        DateOnly from,
        DateOnly to,
        string issueKey,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken cancellationToken
    )
    {
        // Both dates are turned into Unix milliseconds through a DateTimeOffset, because the
        // startedAfter and startedBefore query parameters take epoch milliseconds;
        // expand=properties asks Jira to include the worklog properties the filter below reads.
        string? response = await SendAsync(
                HttpMethod.Get,
                $"/rest/api/3/issue/{issueKey}/worklog?"
                    + $"startedAfter={((DateTimeOffset)from.ToDateTime()).ToUnixTimeMilliseconds()}&"
                    + $"startedBefore={((DateTimeOffset)to.ToDateTime()).ToUnixTimeMilliseconds()}&expand=properties",
                cancellationToken
            )
            .ConfigureAwait(false);

        // Unlike the project and user calls, a null body or a missing Worklogs list yields an
        // empty sequence instead of throwing.
        if (response is null)
        {
            yield break;
        }

        JiraWorklogsResponse? worklogs =
            JsonSerializer.Deserialize<JiraWorklogsResponse>(
                response,
                JsonOptions.Default
            );

        if (worklogs?.Worklogs is null)
        {
            yield break;
        }

        foreach (WorklogDto worklog in worklogs.Worklogs)
        {
            // Only worklogs carrying at least one property that IsCyveTorSource accepts are
            // yielded; a worklog with no matching property is skipped.
            if (
                worklog.Properties.Any(
                    x => x.IsCyveTorSource()
                )
            )
            {
                yield return worklog;
            }
        }
    }

    /// <summary>
    /// Posts to the version 2 worklog endpoint and returns the raw response body for the caller to
    /// parse.
    /// </summary>
    public async Task<string?> CreateWorkLogAsync(
        string issueKey,
        CreateWorklogRequestBody worklogRequest,
        int cyveTorUserId,
        CancellationToken cancellationToken
    )
    {
        JsonContent requestBody = JsonContent.Create(
            worklogRequest,
            options: JsonOptions.Default
        );
        // No access token is passed, so SendAsync asks the authentication service for credentials
        // belonging to cyveTorUserId.
        string? response = await SendAsync(
                HttpMethod.Post,
                $"/rest/api/2/issue/{issueKey}/worklog",
                cancellationToken,
                content: requestBody,
                cyveTorUserId: cyveTorUserId
            )
            .ConfigureAwait(false);

        return response;
    }

    /// <summary>
    /// Replaces the worklog with the given id through PUT and returns the raw body; the same
    /// request body type as creation is reused.
    /// </summary>
    public async Task<string?> UpdateWorkLogAsync(
        string issueKey,
        int worklogId,
        CreateWorklogRequestBody worklogRequest,
        int cyveTorUserId,
        CancellationToken cancellationToken
    )
    {
        JsonContent requestBody = JsonContent.Create(
            worklogRequest,
            options: JsonOptions.Default
        );
        string? response = await SendAsync(
                HttpMethod.Put,
                $"/rest/api/3/issue/{issueKey}/worklog/{worklogId}",
                cancellationToken,
                content: requestBody,
                cyveTorUserId: cyveTorUserId
            )
            .ConfigureAwait(false);

        return response;
    }

    /// <summary>
    /// The response body is discarded; a failure surfaces only as the exception SendAsync throws.
    /// </summary>
    public async Task DeleteWorkLogAsync(
        string issueKey,
        int worklogId,
        int cyveTorUserId,
        CancellationToken cancellationToken
    )
    {
        await SendAsync(
                HttpMethod.Delete,
                $"/rest/api/3/issue/{issueKey}/worklog/{worklogId}",
                cancellationToken,
                cyveTorUserId: cyveTorUserId
            )
            .ConfigureAwait(false);
    }

    public async IAsyncEnumerable<Issue> GetIssuesAsync(
        string jql,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken cancellationToken
    )
    {
        string? nextPageToken = null;
        int pageCount = 0;
        // Asks for up to 1000 issues per page and restricts returned fields to summary, project
        // and assignee, which is what IssueDto.ToIssue needs here.
        JiraJqlRequest request = new(
            NextPageToken: null,
            MaxResults: 1000,
            Jql: jql,
            Fields: [IssueFieldsKeys.Summary, IssueFieldsKeys.Project, IssueFieldsKeys.Assignee]
        );

        do
        {
            // The record with-expression copies the request with only the page token replaced; on
            // the first pass the token is null, which requests the first page.
            request = request with { NextPageToken = nextPageToken };
            string? response = await SendAsync(
                    HttpMethod.Post,
                    "/rest/api/3/search/jql",
                    cancellationToken,
                    content: JsonContent.Create(request, options: JsonOptions.Default)
                )
                .ConfigureAwait(false);

            if (response is null)
            {
                yield break;
            }

            // Either a null body or one that deserializes to null ends the sequence without error.
            JiraJqlResponse? searchResponse = JsonSerializer.Deserialize<JiraJqlResponse>(
                response,
                JsonOptions.Default
            );

            if (searchResponse is null)
            {
                yield break;
            }

            // A null NextPageToken from Jira means no further pages, which ends the loop.
            nextPageToken = searchResponse.NextPageToken;
            // Counts fetched pages; the loop also stops once pageCount exceeds 100, bounding how
            // many search requests one call can make.
            pageCount++;

            IEnumerable<Issue> issues = searchResponse.Issues.Select(
                IssueDto.ToIssue
            );

            foreach (Issue issue in issues)
            {
                yield return issue;
            }
        } while (nextPageToken is not null && pageCount <= 100); // Limit to 100 pages for JQL
    }

    /// <summary>
    /// Central request path: both accessToken and cloudId must be given to bypass the
    /// authentication service, otherwise EnsureAuthenticatedAsync is called with cyveTorUserId,
    /// which is null when no user was passed.
    /// </summary>
    private async Task<string?> SendAsync(
        HttpMethod method,
        string url,
        CancellationToken cancellationToken,
        string? accessToken = null,
        string? cloudId = null,
        HttpContent? content = null,
        int? cyveTorUserId = null
    )
    {

        Credentials? credentials =
            accessToken is not null && cloudId is not null
                ? new Credentials(accessToken, null, CloudId: cloudId)
                : await _serverAuthenticationService.EnsureAuthenticatedAsync(cyveTorUserId)
                    .ConfigureAwait(false);

        // Without credentials no cloud id or token exists to build the request, so it stops here
        // and names the URL and method.
        if (credentials is null)
        {
            throw new Exception($"Credentials not set. Url: {url} Method: {method}");
        }

        // Relative paths are prefixed with the configured Jira API URL and the cloud id: for cloud
        // id "abc", "/rest/api/3/myself" becomes "{api url}/ex/jira/abc/rest/api/3/myself";
        // absolute URLs such as project paging links are used as they are.
        string fullUrl = Uri.IsWellFormedUriString(url, UriKind.Absolute)
            ? url
            : $"{_appSettings.GetSnapshot().GetJiraApiUrl()}/ex/jira/{credentials.CloudId}{url}";

        HttpRequestMessage request = new(method, fullUrl);

        if (content is not null)
        {
            request.Content = content;
        }

        // Headers are set on each request message rather than on the client, so every call carries
        // its own token.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            credentials.AccessToken
        );
        request.Headers.Accept.Add(
            MediaTypeWithQualityHeaderValue.Parse("application/json")
        );
        request.Headers.UserAgent.Add(ProductInfoHeaderValue.Parse("CyveTor"));
        // A client is taken from the factory for each call and disposed when the method returns.
        using var httpClient = _httpClientFactory.CreateClient();

        HttpResponseMessage response = await httpClient
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // The notification is created before the error body is read, so a failure while reading
        // the body still leaves the notification in place.
        if (!response.IsSuccessStatusCode)
        {
            await CreateErrorNotification(response.StatusCode, cancellationToken).ConfigureAwait(false);
            // The thrown message carries the status code and the full response body.
            var message =
                $"Error contacting Jira. \nStatus Code: {response.StatusCode}."
                + $" \nContent: {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}";

            throw new Exception(message);
        }

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task CreateErrorNotification(
        System.Net.HttpStatusCode statusCode,
        CancellationToken cancellationToken
    )
    {
        // One key per status code, e.g. 401 gives "CyveTor/Jira/401"; the existence check below
        // keeps repeated failures with the same code from stacking notifications.
        string notificationKey = $"CyveTor/Jira/{(int)statusCode}";

        if (await _notificationService.NotificationExistsAsync(notificationKey, cancellationToken).ConfigureAwait(false))
            return;

        // A 401 gets its own translation key and needs no values; every other status passes its
        // enum name into the [errorCode] placeholder, so 404 shows as "NotFound" while a code with
        // no enum name shows as its number.
        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Session expired
            await _notificationService.CreateAsync(
                CreateNotification.System(
                    key: notificationKey,
                    NotificationType.Error,
                    url: "private/administration/connectionsConfiguration",
                    contentTranslationKey: "jira.unauthorizedErrorNotification"
                ), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // General HTTP error
            await _notificationService.CreateAsync(
                CreateNotification.System(
                    key: notificationKey,
                    NotificationType.Error,
                    url: "private/administration/connectionsConfiguration",
                    contentTranslationKey: "jira.httpErrorNotification",
                    translationValues: new Dictionary<string, string>
                    {
                        { "[errorCode]", statusCode.ToString() }
                    }
                ), cancellationToken).ConfigureAwait(false);
        }
    }
}
