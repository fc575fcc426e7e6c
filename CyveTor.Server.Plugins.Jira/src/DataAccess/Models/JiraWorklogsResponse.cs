/*
 * Holds an array of WorklogDto items under a single Worklogs property.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraWorklogsResponse(
    WorklogDto[] Worklogs);
