/*
 * Wraps the Harvest v2 REST API for the plugin: reading the current user, company settings and
 * paged task assignments, user assignments and time entries, and creating, updating and deleting
 * time entries. Every public method builds a URL from the configured base address and calls
 * SendAsync. SendAsync adds bearer, JSON accept and account headers, sends the request through a
 * client from the factory and returns the body as a string. The caller then deserializes that
 * string with the shared JSON options. The paging methods follow each response's next link until
 * it is absent, yielding items page by page. A failing status code raises one server notification
 * per status code before an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.Harvest.Authentication;
using CyveTor.Server.Plugins.Harvest.DataAccess.Models;
using CyveTor.Server.Plugins.Harvest.Settings;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

public class DataAccessApi
{
    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly NotificationService _notificationService;
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;

    public DataAccessApi(
        ServerAuthenticationService serverAuthenticationService,
        IHttpClientFactory httpClientFactory,
        NotificationService notificationService,
        GlobalAppSettings appSettings,
        IE ie)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
        _notificationService = notificationService;
        _appSettings = appSettings;
        _ie = ie;
    }

    /// <summary>
    /// Read from a fresh settings snapshot on every access, so a changed base address applies to
    /// the next URL built. Later pages use the next link returned by the server, not this value.
    /// </summary>
    private string ApiUrl => _appSettings.GetSnapshot().GetHarvestApiUrl();

    /// <summary>
    /// Passes the caller's access token explicitly, so the request is authorized with that token
    /// instead of the server credentials. A body that deserializes to null, such as the literal
    /// "null", is turned into an exception rather than returned.
    /// </summary>
    public async Task<HarvestUserDto?> GetUserDataAsync(string accessToken, CancellationToken cancellationToken)
    {
        var response = await SendAsync(HttpMethod.Get, $"{ApiUrl}/v2/users/me", cancellationToken, accessToken).ConfigureAwait(false);
        if (response == null)
        {
            throw new HttpRequestException("No response from Harvest");
        }

        var user = JsonSerializer.Deserialize<HarvestUserDto?>(response, JsonOptions.Default);
        if (user == null)
        {
            throw new HttpRequestException($"Could not parse user from {response}");
        }

        return user;
    }

    public async IAsyncEnumerable<TaskAssignmentDto> ProjectTaskAssignmentsAsync(DateTime? since, bool active, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The "s" format renders the timestamp as yyyy-MM-ddTHH:mm:ss with no offset. The bool
        // renders as "True" or "False".
        string? url = since != null
            ? $"{ApiUrl}/v2/task_assignments?is_active={active}&updated_since={since:s}"
            : $"{ApiUrl}/v2/task_assignments?is_active={active}";
        // The do-while always fetches the first page. Paging stops once a response has no Links
        // object or a null Next link.
        do
        {
            TaskAssignmentDto? timeEntry = null;
            var response = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
            if (response == null)
            {
                throw new HttpRequestException("No response from Harvest");
            }

            var timeResponse = JsonSerializer.Deserialize<ProjectTaskAssignmentsResponseDto?>(response, JsonOptions.Default);
            if (timeResponse == null)
            {
                throw new HttpRequestException($"Could not parse user from {response}");
            }

            // The next URL is stored before this page's items are yielded. Because this is an
            // async iterator, the next request is sent only when the consumer asks for an item
            // past the end of this page.
            url = timeResponse.Links?.Next;
            foreach (var value in timeResponse.TaskAssignments)
            {
                timeEntry = value;
                yield return timeEntry;
            }
        }
        while (url != null);
    }

    /// <summary>
    /// Same paging shape as ProjectTaskAssignmentsAsync, against the user assignments endpoint and
    /// its response type.
    /// </summary>
    public async IAsyncEnumerable<UserAssignmentDto> ProjectUserAssignmentsAsync(DateTime? since, bool active, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? url = since != null
            ? $"{ApiUrl}/v2/user_assignments?is_active={active}&updated_since={since:s}"
            : $"{ApiUrl}/v2/user_assignments?is_active={active}";
        do
        {
            UserAssignmentDto? timeEntry = null;
            var response = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
            if (response == null)
            {
                throw new HttpRequestException("No response from Harvest");
            }

            var timeResponse = JsonSerializer.Deserialize<UserAssignmentsResponseDto?>(response, JsonOptions.Default);
            if (timeResponse == null)
            {
                throw new HttpRequestException($"Could not parse user from {response}");
            }

            url = timeResponse.Links?.Next;
            foreach (var value in timeResponse.UserAssignments)
            {
                timeEntry = value;
                yield return timeEntry;
            }
        }
        while (url != null);
    }

    public async IAsyncEnumerable<TimeEntryDto> GetTimeEntriesAsync(DateOnly from, DateOnly to, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // DateOnly with the "O" format renders as yyyy-MM-dd. Both bounds are passed to the server
        // exactly as given.
        string? url = $"{ApiUrl}/v2/time_entries?from={from:O}&to={to:O}";
        do
        {
            TimeEntryDto? timeEntry = null;
            var response = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
            if (response == null)
            {
                throw new HttpRequestException("No response from Harvest");
            }

            var timeResponse = JsonSerializer.Deserialize<TimeEntriesResponseDto?>(response, JsonOptions.Default);
            if (timeResponse == null)
            {
                throw new HttpRequestException($"Could not parse user from {response}");
            }

            url = timeResponse.Links?.Next;
            foreach (var value in timeResponse.TimeEntries)
            {
                timeEntry = value;
                yield return timeEntry;
            }
        }
        while (url != null);
    }

    /// <summary>
    /// The response body is ignored. A failed delete surfaces only through the exception SendAsync
    /// throws on a non-success status.
    /// </summary>
    public async Task DeleteTimeEntryAsync(long timeEntryId, CancellationToken cancellationToken)
    {
        string url = $"{ApiUrl}/v2/time_entries/{timeEntryId}";
        await SendAsync(HttpMethod.Delete, url, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TimeEntryDto> CreateTimeEntryAsync(TimeEntry timeEntry, bool useStartEndForTimeEntry, CancellationToken cancellationToken)
    {
        string url = $"{ApiUrl}/v2/time_entries";
        // The flag is handed unchanged to the DTO factory that shapes the request body.
        // JsonContent.Create without options serializes with the web defaults, not
        // JsonOptions.Default.
        JsonContent content = JsonContent.Create(CreateTimeEntryTimestampDto.CreateDto(timeEntry, useStartEndForTimeEntry));
        var response = await SendAsync(HttpMethod.Post, url, cancellationToken, content: content).ConfigureAwait(false);
        if (response == null)
        {
            throw new HttpRequestException("No response from Harvest");
        }

        // The server's returned entry is deserialized and returned, so callers get the server-side
        // state of the new entry rather than their input.
        var entry = JsonSerializer.Deserialize<TimeEntryDto?>(response, JsonOptions.Default);
        if (entry == null)
        {
            throw new HttpRequestException($"Could not get harvest data from {content}");
        }

        return entry;
    }

    public async Task<TimeEntryDto> UpdateTimeEntryAsync(TimeEntry timeEntry, bool useStartEndForTimeEntry, CancellationToken cancellationToken)
    {
        // Targets the entry by timeEntry.Id with PUT. The body is built the same way as on create,
        // so both paths send the same shape.
        string url = $"{ApiUrl}/v2/time_entries/{timeEntry.Id}";
        JsonContent content = JsonContent.Create(CreateTimeEntryTimestampDto.CreateDto(timeEntry, useStartEndForTimeEntry));
        var response = await SendAsync(HttpMethod.Put, url, cancellationToken, content: content).ConfigureAwait(false);
        if (response == null)
        {
            throw new HttpRequestException("No response from Harvest");
        }

        var entry = JsonSerializer.Deserialize<TimeEntryDto?>(response, JsonOptions.Default);
        if (entry == null)
        {
            throw new HttpRequestException($"Could not get harvest data from {content}");
        }

        return entry;
    }

    public async Task<CompanyDto> GetCompanySettings(CancellationToken cancellationToken)
    {
        // Returns the account-level company record. A null deserialization result throws instead
        // of returning null.
        string url = $"{ApiUrl}/v2/company";
        var response = await SendAsync(HttpMethod.Get, url, cancellationToken).ConfigureAwait(false);
        if (response == null)
        {
            throw new HttpRequestException("No response from Harvest");
        }

        var entry = JsonSerializer.Deserialize<CompanyDto?>(response, JsonOptions.Default);
        if (entry == null)
        {
            throw new HttpRequestException($"Could not get harvest data from {response}");
        }

        return entry;
    }

    private async Task<string?> SendAsync(HttpMethod method, string url, CancellationToken cancellationToken, string? accessToken = null, HttpContent? content = null)
    {
        // The admin user is read from the current settings snapshot. It is used only to decide
        // whether to send the account header.
        var adminUser = _appSettings.GetSnapshot().GetHarvestAdminUser(_ie);

        // Server authentication is ensured on every call, even when an explicit access token is
        // supplied. The explicit token still takes precedence for the Authorization header.
        var credentials = await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false);
        // Fails only when neither source of a token exists. Having either server credentials or an
        // explicit token is enough to proceed.
        if (credentials == null && accessToken == null)
        {
            throw new Exception($"Credentials not set. Url: {url} Method: {method}");
        }

        var request = new HttpRequestMessage(method, url);
        if (content != null)
        {
            request.Content = content;
        }

        // The null-forgiving operator relies on the check above: when accessToken is null,
        // credentials cannot be null at this point.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? credentials!.AccessToken);
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
        request.Headers.Add("User-Agent", "CyveTor (https://www.vendor.example)");
        // The account header is sent only when server credentials exist and an admin user is
        // configured. This also applies to explicit-token calls when credentials happen to exist.
        // A missing AccountId is sent as an empty string.
        if (credentials != null && adminUser != null)
        {
            request.Headers.Add("Harvest-Account-Id", adminUser.AccountId ?? "");
        }

        // The client is disposed after this single request. The factory owns the underlying
        // handlers, so disposing does not tear down pooled connections.
        using var httpClient = _httpClientFactory.CreateClient();

        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The notification is created before the body is read. The error body and status are then
        // included in the exception message, so callers see both.
        if (!response.IsSuccessStatusCode)
        {
            await CreateErrorNotification(response.StatusCode, cancellationToken).ConfigureAwait(false);
            throw new Exception($"Error contacting Harvest. \nStatus Code: {response.StatusCode}. \nContent: {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}");
        }

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task CreateErrorNotification(HttpStatusCode statusCode, CancellationToken cancellationToken)
    {
        // The key embeds the numeric status, so a 401 gives "CyveTor/Harvest/401". Each distinct
        // status code gets its own notification.
        var notificationKey = $@"CyveTor/Harvest/{((int)statusCode)}";
        var notificationExists = await _notificationService.NotificationExistsAsync(notificationKey, cancellationToken)
            .ConfigureAwait(false);
        // If a notification with this key already exists, nothing new is created. Repeated
        // failures with the same status therefore do not pile up notifications.
        if (notificationExists)
        {
            return;
        }

        // Unauthorized gets its own message key without parameters. Both branches point the user
        // to the same connections configuration page.
        if (statusCode == HttpStatusCode.Unauthorized)
        {
            await _notificationService.CreateAsync(CreateNotification.System(notificationKey,
                        NotificationType.Server,
                        "private/administration/connectionsConfiguration",
                        "harvest.unauthorizedErrorNotification"),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // The errorCode placeholder receives the enum name, not the number. For example, 500
            // becomes "InternalServerError", while the key still uses 500.
            await _notificationService.CreateAsync(CreateNotification.System(notificationKey,
                        NotificationType.Server,
                        "private/administration/connectionsConfiguration",
                        "harvest.httpErrorNotification",
                        new Dictionary<string, string>
                        {
                            { "[errorCode]", statusCode.ToString() }
                        }),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
