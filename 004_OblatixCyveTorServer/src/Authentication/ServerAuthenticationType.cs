using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Server.Authentication
{
    public static class ServerAuthenticationType
    {
        public const string Windows = ServerAuthenticationTypes.Windows;
        public const string CyveTor = ServerAuthenticationTypes.CyveTor;
        public const string OpenIdConnect = ServerAuthenticationTypes.OpenIdConnect;

        /// <summary>
        /// Worked out on every read: Windows on a Windows host, otherwise CyveTor.
        /// </summary>
        public static string Default => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ServerAuthenticationTypes.Windows : ServerAuthenticationTypes.CyveTor;
    }
}
