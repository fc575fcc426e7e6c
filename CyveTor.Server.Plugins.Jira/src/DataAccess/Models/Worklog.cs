/*
 * Holds one worklog: time spent, timestamps, comment, author, issue key and billing figures.
 */
using System;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models
{
    public record Worklog(int? Id, int TimeSpentSeconds, DateTime Started, DateTime? Updated, DateTime? Created,
        string? Comment, JiraUser? Author, string IssueKey, bool IsBillable, long BillableSeconds);
}
