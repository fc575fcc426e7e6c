/*
 * Wraps the GitHub REST API for the plugin: it lists the authenticated account's repositories,
 * reads a user profile with a supplied token, and lists issues filtered by state and time. Every
 * request goes through SendAsync, which attaches a bearer token, raises a deduplicated system
 * notification and throws on a non-success status, and returns the body together with the "next"
 * URL from the Link header. The enumerating methods loop on that URL, yielding parsed items page
 * by page until no next link remains or a page cannot be used.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using CyveTor.Server.Plugins.GitHub.Authentication;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public class DataAccessApi
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly NotificationService _notificationService;
    private readonly GlobalAppSettings _appSettings;

    public DataAccessApi(IHttpClientFactory httpClientFactory, ServerAuthenticationService serverAuthenticationService, NotificationService notificationService, GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
        _httpClientFactory = httpClientFactory;
        _serverAuthenticationService = serverAuthenticationService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Pages are fetched lazily as the caller enumerates. The next URL is stored before parsing, so
    /// the loop ends once a response has no "next" link. A page that deserializes to null ends the
    /// whole enumeration. An empty array yields nothing, but paging continues.
    /// </summary>
    public async IAsyncEnumerable<Repository> GetRepositoriesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string url = $"{ApiUrl}/user/repos";
        while (url != null)
        {
            (string content, string next) = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
            url = next;
            if (content == null)
            {
                yield break;
            }

            RepositoryDto[]? repositories = JsonSerializer.Deserialize<RepositoryDto[]>(content);
            if (repositories == null)
            {
                yield break;
            }
            foreach (Repository repository in repositories.Select(Repository.FromDto))
            {
                yield return repository;
            }
        }
    }

    /// <summary>
    /// Passes the caller's token, which takes precedence over stored credentials in SendAsync.
    /// Throws HttpRequestException when the body is null or deserializes to null, for example a
    /// literal JSON null.
    /// </summary>
    public async Task<Assignee> GetUserDataAsync(string accessToken, CancellationToken cancellationToken)
    {
        string url = $"{ApiUrl}/user";

        (string content, _) = await SendAsync(HttpMethod.Get, url, cancellationToken, accessToken).ConfigureAwait(false);

        if (content == null)
        {
            throw new HttpRequestException("No response from GitHub");
        }

        AssigneeDto? assigneeDto = JsonSerializer.Deserialize<AssigneeDto>(content);
        if (assigneeDto != null)
        {
            return Assignee.FromDto(assigneeDto);
        }
        throw new HttpRequestException($"Could not parse user from {content}");
    }

    public IAsyncEnumerable<Issue> GetOpenIssuesForAllAsync(DateTime? since, CancellationToken cancellationToken)
    {
        // The "o" format writes an ISO 8601 round-trip timestamp whose offset suffix depends on
        // the DateTime kind. A UTC value ends in Z.
        string url = since == null
            ? $"{ApiUrl}/issues?filter=all"
            : $"{ApiUrl}/issues?filter=all&since={since.Value:o}";

        return GetIssuesForUrlAsync(url, cancellationToken);
    }

    public IAsyncEnumerable<Issue> GetClosedIssuesForAllAsync(DateTime since, CancellationToken cancellationToken)
    {
        string url = $"{ApiUrl}/issues?filter=all&state=closed&since={since:o}";

       return  GetIssuesForUrlAsync(url, cancellationToken);
    }

    /// <summary>
    /// Read from a fresh settings snapshot each time, so only the first URL of each enumeration
    /// uses it. Later pages follow the absolute URLs that GitHub returns.
    /// </summary>
    private string ApiUrl => _appSettings.GetSnapshot().GetGitHubApiUrl();

    /// <summary>
    /// Unlike repository paging, an empty page also stops enumeration here, so no further pages are
    /// requested after it.
    /// </summary>
    private async IAsyncEnumerable<Issue> GetIssuesForUrlAsync(string url,  [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    { 
        while (url != null)
        {
            (string content, string next) = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
            url = next;

            if (content == null)
            {
                yield break;
            }

            IssueDto[]? issueDtos = JsonSerializer.Deserialize<IssueDto[]>(content);
            if (issueDtos.IsNullOrEmpty())
            {
                yield break;
            }

            foreach (Issue issue in issueDtos.Select(Issue.FromDto))
            {
                yield return issue;
            }
        }
    }

    private async Task<(string Response, string Next)> SendAsync(HttpMethod method, string url, CancellationToken cancellationToken, string? accessToken = null)
    {
        HttpRequestMessage requestMessage = new(method, url);

        // Runs on every request, even when the caller supplies a token. The exception is thrown
        // only when both the stored token and the argument are missing.
        Credentials? credentials = _serverAuthenticationService.EnsureAuthenticated();
        if (credentials?.AccessToken == null)
        {
            if (accessToken == null)
            {
                throw new Exception($"Credentials not set. Url: {url} Method: {method}");
            }
        }

        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken  ?? credentials.AccessToken);
        requestMessage.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/vnd.gitHub+json"));
        requestMessage.Headers.UserAgent.Add(ProductInfoHeaderValue.Parse("CyveTor"));

        using HttpClient httpClient = _httpClientFactory.CreateClient();
        HttpResponseMessage response = await httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode == false)
        {
            // The notification is raised before the error body is read, so it is recorded even if
            // that read fails or is cancelled.
            await CreateErrorNotification(response.StatusCode, cancellationToken).ConfigureAwait(false);
            var statusCode = response.StatusCode;
            string contentResponseString = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new Exception($"Could not fetch items. \nStatus Code: {statusCode}. \nContent: {contentResponseString}");
        }

        // GetValueOrDefault yields null when there is no "next" relation, and that null ends the
        // paging loops.
        Dictionary<string, string> links = response.Headers.ParseLinkHeader();
        return (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), links.GetValueOrDefault("next"));
    }

    private async Task CreateErrorNotification(HttpStatusCode statusCode, CancellationToken cancellationToken)
    {
        // The key carries the numeric status, for example "CyveTor/GitHub/401". Repeated failures
        // with the same code add nothing while that notification exists.
        string notificationKey = $"CyveTor/GitHub/{(int)statusCode}";
        if (await _notificationService.NotificationExistsAsync(notificationKey, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // A 401 gets its own message. Other codes pass the enum name as the [errorCode]
        // replacement, for example "NotFound" for 404.
        if(statusCode == HttpStatusCode.Unauthorized)
        {
            await _notificationService.CreateAsync(CreateNotification.System(notificationKey, NotificationType.Error, "private/administration/connectionsConfiguration", "gitHub.unauthorizedErrorNotification"), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _notificationService.CreateAsync(CreateNotification.System(notificationKey, NotificationType.Error, "private/administration/connectionsConfiguration", "gitHub.httpErrorNotification", new Dictionary<string, string> { { "[errorCode]", statusCode.ToString() } }), cancellationToken).ConfigureAwait(false);
        }
    }
}
