using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>
///     Provides the configured GitHub starting tags.
/// </summary>
public class GitHubStartingTagsReader(GlobalAppSettings appSettings) : IStartingTagsReader
{
    /// <summary>
    /// Returns null when no GitHub settings have been saved.
    /// </summary>
    public string[] GetStartingTags() =>
        appSettings.GetSnapshot().GetGitHubSettings()?.StartingTags;
}
