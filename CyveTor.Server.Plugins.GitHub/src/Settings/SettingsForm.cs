/*
 * Form counterpart of GitHubSettings, with the starting tags as a single string.
 */
namespace CyveTor.Server.Plugins.GitHub.Settings;

public record SettingsForm(
    long[] RepositoryList,
    bool? ShowClosed,
    int? ClosedWithinDays,
    bool Assigned,
    string StartingTags);
