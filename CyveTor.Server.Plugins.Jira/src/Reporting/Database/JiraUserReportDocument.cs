/*
 * Maps a JiraUser to a record holding its display name, email address and account id, and rebuilds
 * a JiraUser from that record.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

public record JiraUserReportDocument(string DisplayName, string EmailAddress, string AccountId)
{
    public static JiraUserReportDocument ToDocument(JiraUser user)
    {
        return new JiraUserReportDocument(
            user.DisplayName!,
            user.EmailAddress!,
            user.AccountId!);
    }

    public JiraUser FromDocument()
    {
        return new JiraUser(DisplayName, EmailAddress, AccountId);
    }
}
