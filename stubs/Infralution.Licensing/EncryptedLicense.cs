// Stand-in for Infralution.Licensing.EncryptedLicense (the real library is not served on NuGet).
// The stand-in provider never makes one, since it refuses every key.
namespace Infralution.Licensing;

public class EncryptedLicense
{
    public EncryptedLicense(string licenseKey, string productInfo)
    {
        LicenseKey = licenseKey;
        ProductInfo = productInfo;
    }

    public string LicenseKey { get; }

    /// <summary>The product information carried in the key.</summary>
    public string ProductInfo { get; }
}
