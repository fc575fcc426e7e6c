/*
 * Records for Asana users, tasks, projects, admin credentials, tag-combination data and paging
 * links. The FromDto factories turn DTOs keyed by Gid into records keyed by Id, and NextPage binds
 * lowercase JSON names to its properties.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Asana.DataAccess.Models;

public record AdminUser(string? Username, string RefreshToken);

public record AsanaTagCombinationCustomData(
    string TaskId,
    string[] UserIds);

public record AsanaTask(
    string Id,
    string Name,
    string? Notes,
    string? AssigneeId)
{
    /// <summary>
    /// The null-conditional leaves AssigneeId null when the DTO has no assignee.
    /// </summary>
    public static AsanaTask FromDto(TaskDto dto) => new(
        dto.Gid,
        dto.Name,
        dto.Notes,
        dto.Assignee?.Gid);
}

public record AsanaUser(string Id, string Username);

public record NextPage(string Offset, string Path, string Uri)
{
    /// <summary>
    /// Redeclaring the positional properties lets them carry the JSON names "offset", "path" and
    /// "uri".
    /// </summary>
    [JsonPropertyName("offset")] public string Offset { get; init; } = Offset;
    [JsonPropertyName("path")] public string Path { get; init; } = Path;
    [JsonPropertyName("uri")] public string Uri { get; init; } = Uri;
}

public record AsanaProject(string Id, string Name)
{
    public static AsanaProject FromDto(ProjectDto dto) => new(dto.Gid, dto.Name);
}

public record ProjectDto(string Gid, string Name);
