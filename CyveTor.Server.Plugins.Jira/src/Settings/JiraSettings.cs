/*
 * Jira plugin preferences, stored under the "jira.settings" key.
 */
namespace CyveTor.Server.Plugins.Jira.Settings
{
    public record JiraSettings(
        string[] StartingTags,
        bool ShowResolved,
        int? ResolvedWithinDays,
        bool AssignedOnly,
        bool SyncToJira
    );
}
