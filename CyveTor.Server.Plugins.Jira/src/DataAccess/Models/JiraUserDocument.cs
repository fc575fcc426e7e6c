/*
 * User record with the same fields as JiraUser plus a refresh token string.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraUserDocument(
    string DisplayName,
    string? EmailAddress,
    string AccountId,
    string RefreshToken);
