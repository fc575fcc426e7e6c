/*
 * Streams tag combinations from a cache, and triggers refreshes of ConnectWise PSA data once a
 * configuration and a connected user exist. GetAsync reads one settings snapshot and yields
 * nothing when the configuration, the connected user or the plugin settings are missing. Otherwise
 * it passes each cached combination on with the configured starting tags added. When AssignedOnly
 * is set, it keeps only charge codes and entries whose stored owner is the connected user.
 * RefreshAsync runs the same configuration and user checks, then hands off to the updater for the
 * last hour.
 */
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public class ConnectWiseTagSource : ITagSource
{
    private readonly Oblatix.CyveTor.Server.IE _ie;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<ConnectWiseTagSource> _logger;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly ConnectWiseTagCombinationsUpdater _tagCombinationsUpdater;

    public ConnectWiseTagSource(
        GlobalAppSettings appSettings,
        Oblatix.CyveTor.Server.IE ie,
        ILogger<ConnectWiseTagSource> logger,
        TagCombinationsCache tagCombinationsCache,
        ConnectWiseTagCombinationsUpdater tagCombinationsUpdater)
    {
        _appSettings = appSettings;
        _ie = ie;
        _logger = logger;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationsUpdater = tagCombinationsUpdater;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<TagCombination> GetAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // One snapshot serves every check below, so all checks in a call see the same settings.
        var appSettings = _appSettings.GetSnapshot();
        var configuration = appSettings.GetConnectWiseConfiguration(_ie);
        // A missing configuration ends the stream silently, while the user and settings cases
        // below log why.
        if (configuration is null)
        {
            yield break;
        }

        var connectWiseUser = appSettings.GetConnectWiseUser();
        if (connectWiseUser is null)
        {
            _logger.LogInformation("Not getting ConnectWise PSA data. User not connected");
            yield break;
        }

        var settings = appSettings.GetConnectWiseSettings();
        if (settings is null)
        {
            _logger.LogInformation("Not getting ConnectWise PSA data. Settings not set");
            yield break;
        }

        // A null cache result yields an empty stream rather than an error.
        var results = await _tagCombinationsCache.GetAsync(cancellationToken).ConfigureAwait(false);
        if (results is null)
        {
            yield break;
        }

        foreach (var tagCombination in results.TagCombinations)
        {
            var tags = PluginTagCombinationsHelper.AddStartingTags(tagCombination.Tags, settings?.StartingTags);
            // AssignedOnly being false or null lets every cached combination through unfiltered.
            if (settings?.AssignedOnly != true)
            {
                yield return new TagCombination(tags, tagCombination.Notes, tagCombination.CustomData);
                continue;
            }

            // Without custom data the owner can't be read, so these entries are dropped under
            // AssignedOnly.
            if (tagCombination.CustomData is null)
            {
                continue;
            }

            // Malformed JSON makes the deserializer throw, which ends the enumeration for the
            // caller.
            var customData = JsonSerializer.Deserialize<ConnectWiseTagCombinationCustomData>(
                tagCombination.CustomData,
                JsonOptions.Default);

            // Charge codes are kept whoever owns them.
            if (customData?.TicketType == TicketType.ChargeCode)
            {
                yield return new TagCombination(tags, tagCombination.Notes, tagCombination.CustomData);
                continue;
            }

            // Only matching owners pass: OwnerId 42 with connected user Id 42 is yielded, while
            // OwnerId 7 or a null OwnerId is skipped.
            if (customData?.OwnerId is null || customData.OwnerId != connectWiseUser.Id)
            {
                continue;
            }

            yield return new TagCombination(tags, tagCombination.Notes, tagCombination.CustomData);
        }
    }

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var appSettings = _appSettings.GetSnapshot();
        // The pattern matches only a null configuration.
        if (appSettings.GetConnectWiseConfiguration(_ie) is not { } _)
        {
            return;
        }

        if (appSettings.GetConnectWiseUser() is null)
        {
            _logger.LogInformation("Not updating ConnectWise data. User not connected");
            return;
        }

        // Unlike GetAsync, no settings check is made before updating.
        await _tagCombinationsUpdater.UpdateConnectWisePsaForLastHourAsync(cancellationToken);
    }
}
