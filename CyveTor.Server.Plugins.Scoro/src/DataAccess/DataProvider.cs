using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Settings;

namespace CyveTor.Server.Plugins.Scoro.DataAccess;

/// <summary>
/// Scoro's API at the company's address ("scoro.apiUrl", by default the configured subdomain's
/// Scoro address). Every call is a POST of a request that carries the company account id and the
/// API key; lists are read a page at a time until a page comes back short.
/// </summary>
public class DataProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _appSettings;
    private readonly IE _ie;

    public DataProvider(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings, IE ie)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
        _ie = ie;
    }

    /// <summary>
    /// A user's login: the token and the user's id, or an exception when Scoro refuses it.
    /// </summary>
    public async Task<UserToken?> AuthenticateAsync(string username, string password, CancellationToken cancellationToken)
    {
        var configuration = GetConfiguration();
        return await PostAsync<UserToken>(configuration, "userAuth/authenticate",
            new ScoroUserAuthenticationRequest(configuration.CompanyAccountId, username, password, new { }), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ScoroProject[]> GetAllProjectsAsync(CancellationToken cancellationToken, Configuration? configuration = null) =>
        await ListAsync<NoFilter, ScoroProjectDto>(configuration ?? GetConfiguration(), "projects/list", new NoFilter(), cancellationToken)
            .Select(ScoroProject.FromDto).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The tasks that are not completed yet.
    /// </summary>
    public async Task<ScoroTask[]> GetTasksAsync(CancellationToken cancellationToken) =>
        await ListAsync<GetTasksNotCompletedFilter, ScoroTaskDto>(GetConfiguration(), "tasks/list", new GetTasksNotCompletedFilter(), cancellationToken)
            .Select(ScoroTask.FromDto).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public IAsyncEnumerable<ScoroTask> GetTasksByCreatedFilterAsync(DateTime from, DateTime to, CancellationToken cancellationToken) =>
        ListAsync<GetTasksByCreatedDateFilter, ScoroTaskDto>(GetConfiguration(), "tasks/list",
            new GetTasksByCreatedDateFilter(StartDateTimeFilter.FromDateTime(from, to)), cancellationToken).Select(ScoroTask.FromDto);

    /// <summary>
    /// The tasks with the given ids.
    /// </summary>
    public async Task<ScoroTask[]> GetAllNeededTasksAsync(int[] taskIds, DateTime? completedFrom, CancellationToken cancellationToken)
    {
        var tasks = taskIds.Length == 0
            ? []
            : await ListAsync<GetTasksByIdsFilter, ScoroTaskDto>(GetConfiguration(), "tasks/list", new GetTasksByIdsFilter(taskIds), cancellationToken)
                .ToListAsync(cancellationToken).ConfigureAwait(false);

        return tasks.DistinctBy(t => t.EventId).Select(ScoroTask.FromDto).ToArray();
    }

    /// <summary>
    /// The users' time entries from the first day to the last, leaving out those without duration.
    /// </summary>
    public async Task<ScoroTimeEntry[]> GetNonZeroDurationTimeEntriesAsync(DateTime from, DateTime to, int[] scoroUserIds, CancellationToken cancellationToken) =>
        await ListAsync<GetTimeEntriesFilter, ScoroTimeEntryDto>(GetConfiguration(), "timeEntries/list",
                new GetTimeEntriesFilter(StartDateFilter.FromDateTime(from, to), scoroUserIds), cancellationToken)
            .Where(t => t.Duration > TimeSpan.Zero)
            .Select(ScoroTimeEntry.FromDto).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ScoroTimeEntry> CreateTimeEntryAsync(ScoroTimeEntry timeEntry, CancellationToken cancellationToken) =>
        ScoroTimeEntry.FromDto((await ModifyTimeEntryAsync("timeEntries/modify", ScoroTimeEntryRequest.CreateFromTimeEntry(timeEntry), cancellationToken).ConfigureAwait(false))!);

    public async Task UpdateTimeEntryAsync(ScoroTimeEntry timeEntry, CancellationToken cancellationToken) =>
        await ModifyTimeEntryAsync($"timeEntries/modify/{timeEntry.TimeEntryId}", ScoroTimeEntryRequest.CreateFromTimeEntry(timeEntry), cancellationToken).ConfigureAwait(false);

    public async Task DeleteTimeEntryAsync(int timeEntryId, CancellationToken cancellationToken) =>
        await ModifyTimeEntryAsync($"timeEntries/delete/{timeEntryId}", ScoroTimeEntryRequest.CreateDeleteRequest(), cancellationToken).ConfigureAwait(false);

    private Task<ScoroTimeEntryDto?> ModifyTimeEntryAsync(string path, ScoroTimeEntryRequest request, CancellationToken cancellationToken)
    {
        var configuration = GetConfiguration();
        return PostAsync<ScoroTimeEntryDto>(configuration, path, request with { CompanyAccountId = configuration.CompanyAccountId, ApiKey = configuration.ApiKey }, cancellationToken);
    }

    private async IAsyncEnumerable<TItem> ListAsync<TFilter, TItem>(Configuration configuration, string path, TFilter filter,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (var page = 1; ; page++)
        {
            var request = new ScoroRequest<TFilter>(configuration.CompanyAccountId, configuration.ApiKey, page, filter);
            var items = await PostAsync<TItem[]>(configuration, path, request, cancellationToken).ConfigureAwait(false) ?? [];
            foreach (var item in items)
            {
                yield return item;
            }

            if (items.Length < request.PerPage)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// The answer's data; a failed status, or an answer whose status is not OK, throws with Scoro's messages.
    /// </summary>
    private async Task<T?> PostAsync<T>(Configuration configuration, string path, object request, CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.PostAsync($"{GetApiUrl(configuration)}/{path}",
            JsonContent.Create(request, request.GetType(), options: JsonOptions.Default), cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var answer = json.Length == 0 ? null : JsonSerializer.Deserialize<ScoroResponse<T>>(json, JsonOptions.Default);
        if (!response.IsSuccessStatusCode || answer is null || !string.Equals(answer.Status, "OK", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException(answer?.Messages?.Error is { Length: > 0 } errors ? string.Join(" ", errors) : json, null, response.StatusCode);
        }

        return answer.Data;
    }

    private string GetApiUrl(Configuration configuration) =>
        string.Format(_appSettings.GetSnapshot().GetScoroApiUrl(), configuration.SubDomain);

    private Configuration GetConfiguration() =>
        _appSettings.GetSnapshot().GetScoroConfiguration(_ie) ?? throw new InvalidOperationException("Scoro not configured");
}
