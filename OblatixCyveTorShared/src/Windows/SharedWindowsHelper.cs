namespace Oblatix.CyveTor.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the program runs in (the machine name outside a domain), as
    /// put before a user name: DOMAIN\user.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
