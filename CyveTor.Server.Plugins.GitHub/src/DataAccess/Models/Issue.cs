using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>
/// A GitHub issue as listed by GET /issues, with the repository it belongs to.
/// </summary>
public record Issue(long Id, int Number, string Title, Repository Repository, Assignee[] Assignees)
{
    public static Issue FromDto(IssueDto dto)
        => new(dto.Id, dto.Number, dto.Title, Repository.FromDto(dto.Repository), (dto.Assignees ?? []).Select(Assignee.FromDto).ToArray());
}

public record IssueDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("number")] int Number,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("repository")] RepositoryDto Repository,
    [property: JsonPropertyName("assignees")] AssigneeDto[]? Assignees);

/// <summary>
/// A GitHub account (an issue's assignee, or the signed-in user): Username is its login.
/// </summary>
public record Assignee(long Id, string Username, string? Type)
{
    public static Assignee FromDto(AssigneeDto dto) => new(dto.Id, dto.Login, dto.Type);
}

public record AssigneeDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("login")] string Login,
    [property: JsonPropertyName("type")] string? Type);
