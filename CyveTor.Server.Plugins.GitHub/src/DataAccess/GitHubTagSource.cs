/*
 * Yields the stored GitHub tag combinations for the connected GitHub user and triggers their
 * refresh, but only when the settings snapshot has both a GitHub admin user (looked up with _ie)
 * and a connected GitHub user. GetAsync reads the cached combinations from TagCombinationsCache,
 * may drop those whose custom data does not list the user, and adds the configured starting tags
 * to each one it yields. RefreshAsync applies the same two checks and then hands the work to
 * GitHubTagCombinationsUpdater.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public class GitHubTagSource : ITagSource
{
    private readonly IE _ie;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<GitHubTagSource> _logger;
    private readonly GitHubTagCombinationsUpdater _tagCombinationsUpdater;

    public GitHubTagSource(
        IE ie,
        TagCombinationsCache tagCombinationsCache,
        GlobalAppSettings appSettings,
        ILogger<GitHubTagSource> logger,
        GitHubTagCombinationsUpdater tagCombinationsUpdater
    )
    {
        _ie = ie;
        _tagCombinationsCache = tagCombinationsCache;
        _appSettings = appSettings;
        _logger = logger;
        _tagCombinationsUpdater = tagCombinationsUpdater;
    }

    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // One snapshot serves every check below, so all of them read the same settings.
        var settingsSnapshot = _appSettings.GetSnapshot();
        // A missing admin user ends the sequence silently, whereas a missing connected user is
        // logged.
        if (settingsSnapshot.GetGitHubAdminUser(_ie) == null)
        {
            yield break;
        }

        var assignee = settingsSnapshot.GetGitHubUser();
        if (assignee == null)
        {
            _logger.LogInformation("Not getting GitHub issues. User not connected");
            yield break;
        }

        var settings = settingsSnapshot.GetGitHubSettings();
        TagCombination? tag = null;
        // A null result from the cache ends the sequence with nothing yielded.
        var storedTagCombination = await _tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        if (storedTagCombination == null)
        {
            yield break;
        }

        foreach (var tagCombination in storedTagCombination.TagCombinations)
        {
            // Filtering applies only when AssignedOnly is true and the entry has custom data; an
            // entry with null custom data, or custom data that deserializes to null, is always
            // kept. For example, with UserIds [3, 7], user 7 gets the entry and user 5 does not.
            if (settings?.AssignedOnly == true && tagCombination.CustomData != null)
            {
                var assigneeIds = System.Text.Json.JsonSerializer
                    .Deserialize<GithubTagCombinationCustomData>(tagCombination.CustomData);
                if (assigneeIds != null && !assigneeIds.UserIds.Contains(assignee.Id))
                {
                    continue;
                }
            }

            // Notes and custom data are carried over as stored; when settings is null, null is
            // passed as the starting tags.
            tag = new TagCombination(
                tagCombination.Tags.AddStartingTags(settings?.StartingTags),
                tagCombination.Notes,
                tagCombination.CustomData
            );

            yield return tag;
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var settingsSnapshot = _appSettings.GetSnapshot();
        if (settingsSnapshot.GetGitHubAdminUser(_ie) == null)
        {
            return;
        }

        var assignee = settingsSnapshot.GetGitHubUser();
        if (assignee == null)
        {
            _logger.LogInformation("Not updating GitHub issues. User not connected");
            return;
        }

        // Only runs after both checks have passed, so nothing is fetched without an admin and a
        // connected user.
        await _tagCombinationsUpdater.UpdateGitHubTasksForLastHourAsync(cancellationToken).ConfigureAwait(false);
    }
}
