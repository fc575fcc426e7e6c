using Oblatix.CyveTor.Server.Licensing;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Checks a licence name and key; null when the key is not valid for the name.
/// </summary>
internal interface ILicenseDataProvider
{
    LicenseData? Get(string licenseName, string licenseKey);
}
