/*
 * Pairs a project DTO bound to snake_case JSON keys with a plain project record, which FromDto
 * fills field by field.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroProject(
    int ProjectId,
    string ProjectName
)
{
    public static ScoroProject FromDto(ScoroProjectDto dto)
    {
        return new ScoroProject(dto.ProjectId, dto.ProjectName);
    }
}

public record ScoroProjectDto(
    [property: JsonPropertyName("project_id")]
    int ProjectId,
    [property: JsonPropertyName("project_name")]
    string ProjectName
);
