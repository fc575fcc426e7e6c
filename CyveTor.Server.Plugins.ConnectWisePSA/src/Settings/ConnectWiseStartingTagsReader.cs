/*
 * Gives the host the configured ConnectWise starting tags, reading them from a fresh settings
 * snapshot on each call.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public class ConnectWiseStartingTagsReader : IStartingTagsReader
{
    private readonly GlobalAppSettings _appSettings;

    public ConnectWiseStartingTagsReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string[]? GetStartingTags()
    {
        // Yields null when the snapshot holds no ConnectWise settings.
        return _appSettings.GetSnapshot().GetConnectWiseSettings()?.StartingTags;
    }
}
