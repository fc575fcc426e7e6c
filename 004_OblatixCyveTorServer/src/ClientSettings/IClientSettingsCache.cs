namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// Per-user cache of client settings content, keyed by user id.
/// </summary>
public interface IClientSettingsCache
{
    ClientSettingsCacheContent Get(int userId);
}
