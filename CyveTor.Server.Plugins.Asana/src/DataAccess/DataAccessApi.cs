using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Asana.Authentication;
using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using CyveTor.Server.Plugins.Asana.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

/// <summary>
/// Reads Asana's workspaces, projects and tasks with the admin's access token, following each
/// listing's next_page offset until the last page.
/// </summary>
public class DataAccessApi(IHttpClientFactory httpClientFactory, ServerAuthenticationService serverAuthenticationService, GlobalAppSettings appSettings)
{
    public IAsyncEnumerable<Workspace> GetWorkspacesAsync(CancellationToken cancellationToken) =>
        GetAllPagesAsync<WorkspaceDto>("/workspaces", cancellationToken).Select(Workspace.FromDto);

    public IAsyncEnumerable<AsanaProject> GetProjectsAsync(string workspaceId, CancellationToken cancellationToken) =>
        GetAllPagesAsync<ProjectDto>($"/workspaces/{workspaceId}/projects", cancellationToken).Select(AsanaProject.FromDto);

    /// <summary>
    /// Open tasks, plus those completed since closedSince when it is set; with modifiedSince, only
    /// the tasks changed since then.
    /// </summary>
    public IAsyncEnumerable<AsanaTask> GetTasksAsync(string projectId, DateOnly? closedSince, DateTime? modifiedSince, CancellationToken cancellationToken)
    {
        var completedSince = closedSince is null ? "now" : closedSince.Value.ToString("yyyy-MM-dd");
        var path = $"/projects/{projectId}/tasks?opt_fields=name,notes,assignee&completed_since={completedSince}";
        if (modifiedSince is not null)
        {
            path += $"&modified_since={modifiedSince.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
        }

        return GetAllPagesAsync<TaskDto>(path, cancellationToken).Select(AsanaTask.FromDto);
    }

    private async IAsyncEnumerable<T> GetAllPagesAsync<T>(string path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var credentials = await serverAuthenticationService.EnsureAuthenticatedAsync().ConfigureAwait(false)
                          ?? throw new InvalidOperationException("Asana admin user not connected");
        using var httpClient = httpClientFactory.CreateClient();
        string? offset = null;
        do
        {
            var url = $"{appSettings.GetSnapshot().GetAsanaApiUrl()}{path}{(path.Contains('?') ? '&' : '?')}limit=100{(offset is null ? "" : "&offset=" + Uri.EscapeDataString(offset))}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var page = await response.Content.ReadFromJsonAsync<GetDataResponse<T>>(cancellationToken).ConfigureAwait(false);
            foreach (var item in page?.Data ?? [])
            {
                yield return item;
            }

            offset = page?.NextPage?.Offset;
        } while (offset is not null);
    }
}
