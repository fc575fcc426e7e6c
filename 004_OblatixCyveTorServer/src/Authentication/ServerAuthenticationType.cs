using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Server.Authentication
{
    public static class ServerAuthenticationType
    {
        /// <summary>
        /// Worked out on every read: Windows on a Windows host, otherwise CyveTor.
        /// </summary>
        public static string Default => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ServerAuthenticationTypes.Windows : ServerAuthenticationTypes.CyveTor;
    }
}
