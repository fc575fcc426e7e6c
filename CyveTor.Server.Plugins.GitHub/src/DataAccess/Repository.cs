/*
 * RepositoryDto binds the snake_case JSON fields of a repository, and FromDto copies all four of
 * them unchanged into a Repository.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public record Repository(long Id, string FullName, string Name, int OpenIssuesCount)
{
    public static Repository FromDto(RepositoryDto dto)
        => new(dto.Id, dto.FullName, dto.Name, dto.OpenIssuesCount);
};

public record RepositoryDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("full_name")] string FullName,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("open_issues_count")] int OpenIssuesCount
);
