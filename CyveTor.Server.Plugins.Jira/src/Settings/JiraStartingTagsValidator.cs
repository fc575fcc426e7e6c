/*
 * Exposes the starting tags from the stored Jira settings; GetStartingTags takes a fresh settings
 * snapshot on every call and returns null when no Jira settings are stored.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.Settings
{
    public class JiraStartingTagsValidator(
        GlobalAppSettings appSettings,
        StartingTagsValidator uniqueConnectionStartingTagsChecker
    ) : IStartingTagsReader
    {
        private readonly GlobalAppSettings _appSettings = appSettings;
        private readonly StartingTagsValidator _uniqueConnectionStartingTagsChecker = uniqueConnectionStartingTagsChecker;

        public string[]? GetStartingTags()
        {
            return _appSettings.GetSnapshot().GetJiraSettings()?.StartingTags;
        }
    }
}
