/*
 * Project-shaped record with a static ToProject that builds a Project from it.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record ProjectDto(
    string Id,
    string Name,
    string Key,
    bool CanBrowse)
{
    /// <summary>
    /// Null input yields null; otherwise all four fields are copied into a new Project.
    /// </summary>
    public static Project? ToProject(ProjectDto? dto) =>
        dto is null ? null : new Project(
            dto.Id,
            dto.Name,
            dto.Key,
            dto.CanBrowse);
}
