/*
 * Supplies Scoro task tag combinations to the tag source pipeline and triggers their refresh. Both
 * operations first take a settings snapshot. They stop silently when Scoro is not configured, and
 * with a log message when the current user has no Scoro connection. Reading goes through the
 * shared tag combinations cache and prefixes each combination's tags with the configured starting
 * tags. Refreshing hands off to the updater's last-hour update.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Settings;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CyveTor.Server.Plugins.Scoro.DataAccess;

public class ScoroTagSource : ITagSource
{
    private readonly IE _ie;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<ScoroTagSource> _logger;
    private readonly ScoroTagCombinationsUpdater _tagCombinationsUpdater;

    public ScoroTagSource(IE ie, TagCombinationsCache tagCombinationsCache, GlobalAppSettings appSettings, ILogger<ScoroTagSource> logger, ScoroTagCombinationsUpdater tagCombinationsUpdater)
    {
        _ie = ie;
        _tagCombinationsCache = tagCombinationsCache;
        _appSettings = appSettings;
        _logger = logger;
        _tagCombinationsUpdater = tagCombinationsUpdater;
    }

    /// <summary>
    /// The sequence is lazy, so no settings or cache reads happen until the caller starts
    /// enumerating. A null cache result yields an empty sequence.
    /// </summary>
    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var appSettings = _appSettings.GetSnapshot();

        if (appSettings.GetScoroConfiguration(_ie) == null)
        {
            yield break;
        }

        var scoroUser = appSettings.GetScoroUserData(_ie);
        if (scoroUser == null)
        {
            _logger.LogInformation("Not getting Scoro tasks. User not connected");
            yield break;
        }

        TagCombination? tagCombination = null;
        var tagCombinations = await _tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        if (tagCombinations == null)
        {
            yield break;
        }

        var scoroSettings = appSettings.GetScoroSettings();

        foreach (var tagCombinationFromDatabase in tagCombinations.TagCombinations)
        {
            // Starting tags are added before any filtering, so every yielded combination carries
            // them.
            var tags = tagCombinationFromDatabase.Tags.AddStartingTags(scoroSettings?.StartingTags);
            // Every combination is yielded unless AssignedOnly is explicitly true; null settings
            // count as not true. Under the filter, combinations without custom data are skipped.
            if (scoroSettings?.AssignedOnly != true)
            {
                tagCombination = new TagCombination(tags, tagCombinationFromDatabase.Notes, tagCombinationFromDatabase.CustomData);
                yield return tagCombination;
            }
            else if (tagCombinationFromDatabase.CustomData != null)
            {
                // Custom data is JSON text. If it deserializes to null or has no AssignedUserIds,
                // the comparison is not true and the combination is dropped.
                var customData = JsonSerializer.Deserialize<ScoroTagCombinationCustomData>(tagCombinationFromDatabase.CustomData, JsonOptions.Default);
                if (customData?.AssignedUserIds?.Contains(scoroUser.UserId) == true)
                {
                    tagCombination = new TagCombination(tags, tagCombinationFromDatabase.Notes, tagCombinationFromDatabase.CustomData);
                    yield return tagCombination;
                }
            }
        }
    }

    /// <summary>
    /// Applies the same configuration and user checks as GetAsync, so a refresh does nothing for a
    /// user who is not connected.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var appSettings = _appSettings.GetSnapshot();

        if (appSettings.GetScoroConfiguration(_ie) == null)
        {
            return;
        }

        var scoroUser = appSettings.GetScoroUserData(_ie);
        if (scoroUser == null)
        {
            _logger.LogInformation("Not updating Scoro issues. User not connected");
            return;
        }

        await _tagCombinationsUpdater.UpdateScoroTasksForLastHourAsync(cancellationToken).ConfigureAwait(false);
    }
}
