/*
 * Supplies starting tags from the Harvest settings and takes a new settings snapshot on each call
 * instead of keeping one from construction.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Harvest.Settings;

public class HarvestStartingTagsReader : IStartingTagsReader
{
    private readonly GlobalAppSettings _appSettings;

    public HarvestStartingTagsReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string[]? GetStartingTags()
    {
        // Null when no Harvest settings are stored or they hold no starting tags.
        return _appSettings.GetSnapshot().GetHarvestSettings()?.StartingTags;
    }
}
