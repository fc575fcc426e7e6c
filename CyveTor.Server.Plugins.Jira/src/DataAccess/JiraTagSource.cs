/*
 * Yields the current user's Jira tag combinations from the cached stored combinations, and
 * refreshes those combinations through the updater. Both methods first read a settings snapshot
 * and stop when no Jira admin user is configured or the user is not connected. GetAsync reads the
 * cache and adds the configured starting tags to each entry. When AssignedOnly is set, it keeps
 * only entries whose JSON custom data names the connected user as assignee.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.DataAccess;

public class JiraTagSource(
    IE ie,
    TagCombinationsCache tagCombinationsCache,
    GlobalAppSettings appSettings,
    ILogger<JiraTagSource> logger,
    JiraTagCombinationsUpdater tagCombinationsUpdater
) : ITagSource
{
    public async IAsyncEnumerable<TagCombination> GetAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var snapshot = appSettings.GetSnapshot();
        // With no admin user configured, nothing is yielded and nothing is logged, unlike the user
        // check below.
        if (snapshot.GetJiraAdminUser(ie) is null)
        {
            yield break;
        }

        var jiraUser = snapshot.GetJiraUser(ie);
        if (jiraUser is null)
        {
            logger.LogInformation("Not getting Jira issues. User not connected");
            yield break;
        }

        var jiraSettings = snapshot.GetJiraSettings();

        TagCombination? tagCombination = null;
        var tagCombinations = await tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        // A null cache result means the store had nothing, so the sequence is empty.
        if (tagCombinations is null)
        {
            yield break;
        }

        foreach (var storedTagCombination in tagCombinations.TagCombinations)
        {
            var tags = PluginTagCombinationsHelper.AddStartingTags(storedTagCombination.Tags, jiraSettings?.StartingTags);
            // A null value or false, including when Jira settings are missing, yields every stored
            // combination; only an explicit true filters by assignee.
            if (jiraSettings?.AssignedOnly != true)
            {
                tagCombination = new TagCombination(tags, storedTagCombination.Notes, storedTagCombination.CustomData);
                yield return tagCombination;
                continue;
            }

            // When filtering by assignee, an entry with no custom data has no assignee to match,
            // so it is skipped.
            if (storedTagCombination.CustomData is null)
            {
                continue;
            }

            var customData = JsonSerializer.Deserialize<JiraTagCombinationCustomData>(storedTagCombination.CustomData);
            // The entry is kept only when its deserialized AssigneeAccountId equals the connected
            // user's AccountId.
            if (customData is null || customData.AssigneeAccountId != jiraUser.AccountId)
            {
                continue;
            }

            tagCombination = new TagCombination(tags, storedTagCombination.Notes, storedTagCombination.CustomData);
            yield return tagCombination;
        }
    }

    /// <summary>
    /// Applies the same admin and user gates as GetAsync, then delegates to the updater; this
    /// method does not touch the cache itself.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = appSettings.GetSnapshot();
        if (snapshot.GetJiraAdminUser(ie) is null)
        {
            return;
        }

        var jiraUser = snapshot.GetJiraUser(ie);
        if (jiraUser is null)
        {
            logger.LogInformation("Not updating Jira issues. User not connected");
            return;
        }

        await tagCombinationsUpdater.UpdateJiraIssuesForLastHourAsync(cancellationToken).ConfigureAwait(false);
    }
}
