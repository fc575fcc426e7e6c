using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Settings reads of the setup wizard.
/// </summary>
public static class SetupSettingsExtensions
{
    /// <summary>
    /// True when web.authentication.type is unset or "Windows": the same test as the
    /// authentication page's, which offers Windows sign-in when nothing is stored.
    /// </summary>
    public static bool IsWindowsAuthentication(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetAuthenticationType() is null or AppSettingsAuthenticationType.Windows;
}
