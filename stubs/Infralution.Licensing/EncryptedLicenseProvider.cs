// Stand-in for Infralution.Licensing.EncryptedLicenseProvider (the real library is not served on NuGet).
// It cannot verify a licence key, so it refuses every key: ValidateLicenseKey always returns null.
namespace Infralution.Licensing;

public class EncryptedLicenseProvider
{
    /// <summary>
    /// The real provider checks the key's signature against the licence parameters. This stand-in has
    /// no way to, so no key is valid: the result is always null.
    /// </summary>
    public EncryptedLicense? ValidateLicenseKey(string licenseParameters, string licenseKey)
    {
        return null;
    }
}
