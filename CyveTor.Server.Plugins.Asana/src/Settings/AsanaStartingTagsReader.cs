/*
 * Reads the Asana starting tags from a fresh snapshot of global app settings on each call. It
 * returns null when no Asana settings exist or when they hold no tags.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Asana.Settings;

public class AsanaStartingTagsReader : IStartingTagsReader
{
    private readonly GlobalAppSettings _appSettings;

    public AsanaStartingTagsReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }
    
    public string[]? GetStartingTags()
    {
        var asanaSettings = _appSettings.GetSnapshot().GetAsanaSettings();

        return asanaSettings?.StartingTags;
    }
}
