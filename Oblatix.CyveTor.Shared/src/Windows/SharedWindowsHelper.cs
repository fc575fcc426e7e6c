using System.Runtime.Versioning;

namespace Oblatix.CyveTor.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the machine's accounts belong to (the machine name for a
    /// computer outside a domain), which qualifies a bare Windows user name as "DOMAIN\name".
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain()
    {
        return Environment.UserDomainName;
    }
}
