/*
 * Body of a JQL search request, with JSON names set explicitly. nextPageToken carries the cursor
 * for the following page.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraJqlRequest(
    [property: JsonPropertyName("nextPageToken")] string NextPageToken,
    [property: JsonPropertyName("maxResults")] int MaxResults,
    [property: JsonPropertyName("jql")] string Jql,
    [property: JsonPropertyName("fields")] string[] Fields);
