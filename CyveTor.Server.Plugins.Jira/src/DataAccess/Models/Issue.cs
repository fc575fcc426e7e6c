/*
 * Flat issue record with key, id, summary, project and assignee, built by IssueDto.ToIssue.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record Issue(string Key, string Id, string Summary, Project Project, JiraUser Assignee);
