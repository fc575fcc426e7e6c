/*
 * Maps Jira worklog JSON, with dates read by JiraDateTimeJsonConverter, to a Worklog, flattening
 * the comment and attaching a caller-supplied issue key. PropertyDto detects the CyveTor marker
 * property.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record WorklogDto(string? Id, int TimeSpentSeconds,
    [property: JsonConverter(typeof(JiraDateTimeJsonConverter))]
    DateTime Started,
    [property: JsonConverter(typeof(JiraDateTimeJsonConverter))]
    DateTime Updated,
    [property: JsonConverter(typeof(JiraDateTimeJsonConverter))]
    DateTime Created,
    CommentDto? Comment, JiraUserDto? Author, bool IsBillable, string IssueId, long BillableSeconds,
    PropertyDto[] Properties)
{
    public static Worklog ToWorklog(WorklogDto dto, string issueKey)
    {
        // Only the first text node of the first paragraph is kept; an empty Content array yields null.
        var comment = dto.Comment?.Content?.FirstOrDefault()?.Content?.FirstOrDefault()?.Text;
        // int.Parse throws on a null or non-numeric Id instead of yielding a Worklog with a null
        // Id.
        return new Worklog(int.Parse(dto.Id!), dto.TimeSpentSeconds, dto.Started, dto.Updated, dto.Created,
            comment, dto.Author is null ? null : JiraUserDto.ToJiraUser(dto.Author), issueKey, dto.IsBillable, dto.BillableSeconds);
    }
}

public record PropertyDto(string Key, JsonElement? Value)
{
    /// <summary>
    /// Example: Key "CyveTor" with Value {"value": true} passes; {"value": "true"}, false or a
    /// non-object Value fails.
    /// </summary>
    public bool IsCyveTorSource() =>
        Key == "CyveTor" &&
        Value is {ValueKind: JsonValueKind.Object} &&
        Value.Value.TryGetProperty("value", out var e) &&
        e.ValueKind == JsonValueKind.True;
}

public record CommentDto(CommentDto[]? Content, string? Text);
