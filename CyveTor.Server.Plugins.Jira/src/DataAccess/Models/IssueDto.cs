/*
 * Wraps an issue whose fields arrive as a loosely typed dictionary. Summary, project and assignee
 * are pulled out again on each property read, and ToIssue maps the result to the flat Issue
 * record.
 */
using System.Collections.Generic;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Json;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record IssueDto(string Key, string Id, Dictionary<string, object> Fields)
{
    public string Summary => GetSummary();

    public ProjectDto Project => GetProject();

    public JiraUserDto Assignee => GetAssignee();

    private string GetSummary()
    {
        // The value is cast to dynamic, so it must expose GetString at runtime, as a JsonElement
        // does. A null Fields or a missing key gives null.
        return Fields?.ContainsKey(IssueFieldsKeys.Summary) == true
            ? ((dynamic)Fields[IssueFieldsKeys.Summary]).GetString()
            : null;
    }

    private ProjectDto GetProject()
    {
        // The untyped value is serialized and then deserialized into ProjectDto to convert it.
        return Fields?.ContainsKey(IssueFieldsKeys.Project) == true
            ? JsonSerializer.Deserialize<ProjectDto>(
                JsonSerializer.Serialize(Fields[IssueFieldsKeys.Project], JsonOptions.Default),
                JsonOptions.Default)
            : null;
    }

    private JiraUserDto GetAssignee()
    {
        return Fields?.ContainsKey(IssueFieldsKeys.Assignee) == true
            ? JsonSerializer.Deserialize<JiraUserDto>(
                JsonSerializer.Serialize(Fields[IssueFieldsKeys.Assignee], JsonOptions.Default),
                JsonOptions.Default)
            : null;
    }

    public static Issue ToIssue(IssueDto dto)
    {
        // A missing assignee gives a null Assignee without calling ToJiraUser.
        return new Issue(
            dto.Key,
            dto.Id,
            dto.Summary,
            ProjectDto.ToProject(dto.Project),
            dto.Assignee == null ? null : JiraUserDto.ToJiraUser(dto.Assignee));
    }
}
