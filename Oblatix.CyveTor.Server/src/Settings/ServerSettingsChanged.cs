/*
 * Carries one ServerSettings reference, set once in the constructor and exposed read-only; the
 * object itself is not copied.
 */
namespace Oblatix.CyveTor.Server.Settings
{
    public class ServerSettingsChanged
    {
        public ServerSettings ServerSettings { get; }

        public ServerSettingsChanged(ServerSettings serverSettings)
        {
            ServerSettings = serverSettings;
        }
    }
}
