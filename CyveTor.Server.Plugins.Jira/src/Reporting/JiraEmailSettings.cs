/*
 * Holds the list of email addresses for Jira report mail.
 */
namespace CyveTor.Server.Plugins.Jira.Reporting;

public record JiraEmailSettings(string[] Emails);
