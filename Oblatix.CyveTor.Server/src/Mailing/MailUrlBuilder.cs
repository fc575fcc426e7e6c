/*
 * Builds links into the server from the global settings snapshot, which is read again on every
 * call rather than cached.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

public class MailUrlBuilder
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MailUrlBuilder(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }
        
    public string? GetSetPasswordUrl(string secret)
    {
        var serverUrl = _globalAppSettings.GetSnapshot(null, false).GetActualServerUrl();
            
        // When the server URL is null or empty, null is returned instead of a relative path.
        return string.IsNullOrEmpty(serverUrl) == false ? 
            $"{serverUrl}/authentication/set-password/{secret}" : null;
    }

    public string? GetServerUrlAsync()
    {
        return _globalAppSettings.GetSnapshot(null, false).GetActualServerUrl();
    }
}
