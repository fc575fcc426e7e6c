/*
 * Windows-only lookup of an account's full name through the WinNT directory provider, which logs
 * any failure and falls back to the identity name.
 */
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server
{
    [SupportedOSPlatform("windows")]
    public static class WindowsIdentityExtensions
    {
        public static string GetDisplayName(this WindowsIdentity windowsIdentity)
        {
            try
            {
                using var directoryEntry = new DirectoryEntry("WinNT://" + windowsIdentity.Name.Replace('\\', '/'));
                // A missing or null fullName throws here and lands in the catch below.
                return directoryEntry.Properties["fullName"].Value!.ToString()!;
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                return windowsIdentity.Name;
            }
        }
    }
}
