using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Security;

public class SecurityServiceFactory
{
    private readonly Func<WindowsSecurity>? _createWindowsSecurity;
    private readonly Func<CyveTorSecurity> _createCyveTorSecurity;
    private readonly GlobalAppSettings _appSettings;

    public SecurityServiceFactory(
        GlobalAppSettings appSettings,
        Func<CyveTorSecurity> createCyveTorSecurity,
        Func<WindowsSecurity>? createWindowsSecurity = null)
    {
        _appSettings = appSettings;
        _createWindowsSecurity = createWindowsSecurity;
        _createCyveTorSecurity = createCyveTorSecurity;
    }

    /// <summary>
    /// An explicit argument overrides the configured authentication type. Only "CyveTor" and
    /// "Windows" are accepted, compared case-sensitively. Any other value throws.
    /// </summary>
    public ISecurityService Create(string? authenticationType = null)
    {
        var effectiveAuthenticationType = authenticationType ?? _appSettings.GetSnapshot().GetAuthenticationTypeOrDefault();

        switch (effectiveAuthenticationType)
        {
            case "CyveTor":
                return _createCyveTorSecurity();
            case "Windows":
                // Needs both a creator and a Windows OS. If either is missing this throws rather
                // than falling back to CyveTor login.
                if (_createWindowsSecurity != null && OperatingSystem.IsWindows())
                    return _createWindowsSecurity();

                throw new InvalidOperationException("Windows Security is supported only on Windows");
            default:
                throw new InvalidOperationException("Unknown authentication type: " + effectiveAuthenticationType);
        }
    }
}
