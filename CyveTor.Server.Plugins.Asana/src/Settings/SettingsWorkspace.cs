/*
 * Settings record for a workspace; CreateFromWorkspace copies Id and Name and starts unchecked.
 */
using CyveTor.Server.Plugins.Asana.DataAccess.Models;

namespace CyveTor.Server.Plugins.Asana.Settings;

public record SettingsWorkspace(
    string Id,
    string Name,
    bool IsChecked)
{
    public static SettingsWorkspace CreateFromWorkspace(Workspace workspace) => new(workspace.Id, workspace.Name, false);
}
