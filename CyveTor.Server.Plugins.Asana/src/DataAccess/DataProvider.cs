using CyveTor.Server.Plugins.Asana.DataAccess.Models;
using CyveTor.Server.Plugins.Asana.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Asana.DataAccess;

/// <summary>
/// Reads the projects of the workspace chosen in the Asana settings and their tasks; without a
/// chosen workspace there are no projects.
/// </summary>
public class DataProvider(DataAccessApi dataAccessApi, GlobalAppSettings appSettings)
{
    public IAsyncEnumerable<Workspace> GetWorkspacesAsync(CancellationToken cancellationToken) =>
        dataAccessApi.GetWorkspacesAsync(cancellationToken);

    public IAsyncEnumerable<AsanaProject> GetProjectsAsync(CancellationToken cancellationToken) =>
        appSettings.GetSnapshot().GetAsanaSettings()?.SelectedWorkspaceId is { } workspaceId
            ? dataAccessApi.GetProjectsAsync(workspaceId, cancellationToken)
            : AsyncEnumerable.Empty<AsanaProject>();

    public IAsyncEnumerable<AsanaTask> GetTasksForProjectAsync(string projectId, DateOnly? closedSince, CancellationToken cancellationToken) =>
        dataAccessApi.GetTasksAsync(projectId, closedSince, null, cancellationToken);

    public IAsyncEnumerable<AsanaTask> GetTasksForProjectForLastHourAsync(string projectId, DateOnly? closedSince, CancellationToken cancellationToken) =>
        dataAccessApi.GetTasksAsync(projectId, closedSince, DateTime.UtcNow.AddHours(-1), cancellationToken);
}
