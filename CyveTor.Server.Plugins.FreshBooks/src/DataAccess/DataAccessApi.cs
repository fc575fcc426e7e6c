using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyveTor.Server.Plugins.FreshBooks.Authentication;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.RequestsAndResponses;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess;

/// <summary>
/// FreshBooks' HTTP API at "freshBooks.apiUrl": the user with their businesses, the chosen business's
/// projects (with services and members), clients and time entries. Without an access token of its
/// own a call signs in as the stored admin user.
/// </summary>
public class DataAccessApi
{
    private readonly ServerAuthenticationService _serverAuthenticationService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _appSettings;

    public DataAccessApi(
        ServerAuthenticationService serverAuthenticationService,
        IHttpClientFactory httpClientFactory,
        GlobalAppSettings appSettings)
    {
        _serverAuthenticationService = serverAuthenticationService;
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
    }

    public async Task<FreshBooksUserDto> GetUserDataAsync(string? accessToken, CancellationToken cancellationToken)
    {
        var response = await SendAsync<FreshBooksUserResponse>(HttpMethod.Get, "/auth/api/v1/users/me", null, accessToken, cancellationToken).ConfigureAwait(false);
        return response!.Response;
    }

    /// <summary>
    /// Every page of the business's projects; with updatedSince, only those changed since then.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksProjectDto> GetProjectsAsync(DateTime? updatedSince, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var filter = updatedSince is null ? "" : $"&updated_since={updatedSince.Value:yyyy-MM-ddTHH:mm:ss}";
        for (var page = 1; ; page++)
        {
            var response = await SendAsync<GetProjectResponseDto>(HttpMethod.Get,
                $"/projects/business/{GetSettings().BusinessId}/projects?page={page}{filter}", null, null, cancellationToken).ConfigureAwait(false);
            foreach (var project in response?.Projects ?? [])
            {
                yield return project;
            }

            if (response?.Meta?.Pages is not { } pages || page >= pages)
            {
                yield break;
            }
        }
    }

    public async IAsyncEnumerable<FreshBooksClientDto> GetClientsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (var page = 1; ; page++)
        {
            var response = await SendAsync<GetClientsResponseDto>(HttpMethod.Get,
                $"/accounting/account/{GetSettings().AccountId}/users/clients?page={page}", null, null, cancellationToken).ConfigureAwait(false);
            var result = response?.Response?.Result;
            foreach (var client in result?.Clients ?? [])
            {
                yield return client;
            }

            if (result?.Pages is not { } pages || page >= pages)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// The business's time entries started from the first day up to, not including, the second.
    /// </summary>
    public async IAsyncEnumerable<FreshBooksTimeEntryDto> GetTimeEntriesForRange(DateOnly from, DateOnly to, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (var page = 1; ; page++)
        {
            var response = await SendAsync<GetTimeEntriesResponse>(HttpMethod.Get,
                $"{TimeEntriesPath()}?started_from={from:yyyy-MM-dd}T00:00:00&started_to={to:yyyy-MM-dd}T00:00:00&page={page}", null, null, cancellationToken).ConfigureAwait(false);
            foreach (var timeEntry in response?.TimeEntries ?? [])
            {
                yield return timeEntry;
            }

            if (response?.Meta?.Pages is not { } pages || page >= pages)
            {
                yield break;
            }
        }
    }

    public async Task<FreshBooksTimeEntryDto?> CreateTimeEntryAsync(FreshBooksTimeEntryDto timeEntry, CancellationToken cancellationToken)
    {
        var response = await SendAsync<CreateTimeEntryRequestAndResponse>(HttpMethod.Post, TimeEntriesPath(),
            new CreateTimeEntryRequestAndResponse(timeEntry), null, cancellationToken).ConfigureAwait(false);
        return response?.TimeEntry;
    }

    public async Task<FreshBooksTimeEntryDto?> UpdateTimeEntryAsync(FreshBooksTimeEntryDto timeEntry, CancellationToken cancellationToken)
    {
        var response = await SendAsync<CreateTimeEntryRequestAndResponse>(HttpMethod.Put, $"{TimeEntriesPath()}/{timeEntry.Id}",
            new CreateTimeEntryRequestAndResponse(timeEntry), null, cancellationToken).ConfigureAwait(false);
        return response?.TimeEntry;
    }

    public Task DeleteTimeEntryAsync(int id, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, $"{TimeEntriesPath()}/{id}", null, null, cancellationToken);

    private string TimeEntriesPath() => $"/timetracking/business/{GetSettings().BusinessId}/time_entries";

    private FreshBooksSettings GetSettings() =>
        _appSettings.GetSnapshot().GetFreshBooksSettings() ?? throw new InvalidOperationException("FreshBooks settings not saved");

    /// <summary>
    /// Sends the request and reads the answer's JSON; a non-success status throws with the answer as message.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
    {
        accessToken ??= (await _serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false))?.AccessToken
                        ?? throw new InvalidOperationException("FreshBooks not connected");
        using var request = new HttpRequestMessage(method, _appSettings.GetSnapshot().GetFreshBooksApiUrl() + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions.Default);
        }

        using var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(json, null, response.StatusCode);
        }

        return json.Length == 0 ? default : JsonSerializer.Deserialize<T>(json, JsonOptions.Default);
    }
}
