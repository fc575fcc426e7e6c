/*
 * Reads and writes the environment display settings in the global app settings. Both methods use
 * the same environmentDisplay key, and writing passes UpdateOptions.RejectUnknown to the updater.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentDisplayAppSettingsExtensions
{
    private const string Key = "environmentDisplay";

    public static EnvironmentDisplaySettings GetEnvironmentDisplay(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<EnvironmentDisplaySettings>(Key);
    }

    public static void SetEnvironmentDisplay(this IGlobalAppSettingsUpdater updater, EnvironmentDisplaySettings value)
    {
        updater.Update(Key, value, UpdateOptions.RejectUnknown);
    }
}
