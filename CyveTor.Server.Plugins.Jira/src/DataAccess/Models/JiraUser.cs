/*
 * Immutable user record holding display name and account id, with an email that may be null.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraUser(
    string DisplayName,
    string? EmailAddress,
    string AccountId);
