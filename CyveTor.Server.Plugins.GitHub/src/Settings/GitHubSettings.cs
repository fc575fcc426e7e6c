/*
 * Repository and issue filters stored under gitHub.settings; StartingTags feeds
 * GitHubStartingTagsReader.
 */
namespace CyveTor.Server.Plugins.GitHub.Settings;

public record GitHubSettings(
    long[] RepositoryIds,
    bool? ShowClosed,
    int? ClosedWithinDays,
    bool AssignedOnly,
    string[] StartingTags);
