/*
 * User record with the same three fields as JiraUser, plus a static ToJiraUser that copies each
 * field, in order, into a new JiraUser.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record JiraUserDto(
    string DisplayName,
    string? EmailAddress,
    string AccountId)
{
    public static JiraUser ToJiraUser(JiraUserDto dto)
    {
        return new JiraUser(
            dto.DisplayName,
            dto.EmailAddress,
            dto.AccountId);
    }
}
