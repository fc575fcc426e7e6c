using System;
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

/// <summary>
/// CyveTorUsers holds a single user document, mapped to and from the item's CyveTorUser.
/// </summary>
public record JiraSyncReportItemDocument(
    JiraUserReportDocument JiraUser,
    CyveTorUserDocument CyveTorUsers,
    string IssueKey,
    DateOnly Date,
    TimeSpanMinutes? OldDuration,
    TimeSpanMinutes? NewDuration,
    string? Exception,
    DateTime SyncUtcTime)
{
    public static JiraSyncReportItemDocument ToDocument(EmailReports.JiraSyncReportItem item)
    {
        return new JiraSyncReportItemDocument(
            JiraUser: JiraUserReportDocument.ToDocument(item.JiraUser),
            CyveTorUsers: CyveTorUserDocument.ToDocument(item.CyveTorUser),
            IssueKey: item.IssueKey,
            Date: item.Date,
            OldDuration: item.OldDuration,
            NewDuration: item.NewDuration,
            Exception: item.Exception,
            SyncUtcTime: item.SyncUtcTime
        );
    }

    /// <summary>
    /// Durations and the exception text pass through unchanged, so a null OldDuration or
    /// NewDuration stays null after a save and load.
    /// </summary>
    public EmailReports.JiraSyncReportItem FromDocument()
    {
        return new EmailReports.JiraSyncReportItem(
            JiraUser: JiraUser.FromDocument(),
            CyveTorUser: CyveTorUsers.FromDocument(),
            IssueKey: IssueKey,
            Date: Date,
            OldDuration: OldDuration,
            NewDuration: NewDuration,
            Exception: Exception,
            SyncUtcTime: SyncUtcTime
        );
    }
}
