/*
 * Supplies the FreshBooks starting tags to the host by reading them from a new global app-settings
 * snapshot on each call.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public class FreshBooksStartingTagsReader : IStartingTagsReader
{
    private readonly GlobalAppSettings _appSettings;

    public FreshBooksStartingTagsReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string[] GetStartingTags()
    {
        var snapshot = _appSettings.GetSnapshot();
        // Yields null when no FreshBooks settings are stored.
        return snapshot.GetFreshBooksSettings()?.StartingTags;
    }
}
