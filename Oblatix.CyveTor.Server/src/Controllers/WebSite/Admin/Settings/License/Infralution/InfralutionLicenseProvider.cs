/*
 * Checks a license key and, if it is valid, turns it into a LicenseData. Get first reads the
 * release date from a fresh settings snapshot. It then validates the key with
 * EncryptedLicenseProvider against the embedded parameters and decodes the product info into a
 * name checksum, an upgrade expiry date and an optional quantity. Get returns null when the key
 * fails validation or the checksum doesn't match the license name.
 */
using System;
using Oblatix.CyveTor.Shared.AppSettings;
using Infralution.Licensing;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

using System.Reflection;
using Oblatix.CyveTor.Server.Licensing;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal class InfralutionLicenseProvider(EncryptedLicenseProvider licenseProvider, GlobalAppSettings appSettings)
    : ILicenseDataProvider
{
    /// <summary>
    /// The key must match these parameters, which are passed as they stand to ValidateLicenseKey,
    /// or Get returns null.
    /// </summary>
    private readonly string LICENSE_PARAMETERS = @"<EncryptedLicenseParameters>
	              <ProductName>CyveTor</ProductName>
	              <RSAKeyValue>
	                <Modulus>szehZH+VLsX3vluXN7xkvkSZ+Q2SU2tf+XojM5MoKgi7trxmyucAm5RZXWDmNDXOLEPrOT0IQdGrMMAOsKlnR7oz8omOa/3wAPtSFU4wrMGPH3zu1JU35djOjgeMW+9msD6jQGnHVj7gy/2rlviv+vgflYLsdWPIDNRcITjpVbc=</Modulus>
	                <Exponent>AQAB</Exponent>
	              </RSAKeyValue>
	              <DesignSignature>AzhXelm2j4vDGyvwf5/iQP6852f6ACh49yaoTrkbz6qEto0CgSEbnpnMmwcT1mlsd4nXHow5jDgN6wlNG3c4KxWHzQKg9sTjTSmYzXxQgbgF2xtdQD67uMZPOV5w08vNS3fPKM1H4U/CqsoOEJ9qy0LQP0gwuRyaSflPU2nWWXg=</DesignSignature>
	              <RuntimeSignature>QjuS2SgBJVl5cA5V83YLhRZ+VddziKJRIW2kivJtNziyeQyRtv1jC3C10ImKxtsBM9ujlihr7jcltSiFQglhOc1/RJxofsqCMWWySG9bC1rRY2keetr0AWQpgtlQG/U+bJQDJZGJr0zXkPD5rOCJ1NaY1gmRWjIuyDylbY8WuXA=</RuntimeSignature>
	              <KeyStrength>15</KeyStrength>
	              <ChecksumProductInfo>True</ChecksumProductInfo>
	              <TextEncoding>Base32</TextEncoding>
	              <ShortSerialNo>False</ShortSerialNo>
	            </EncryptedLicenseParameters>";

    private class CustomProductInfo
    {
        public string LicenseNameCheckSum { get; }
        public DateOnly FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        /// <summary>
        /// Layout: characters 0-2 are the checksum, 3-5 are days counted from 2010-01-01, and 6-9
        /// are the quantity, present only when the length is exactly 10. Input shorter than 6
        /// characters makes Substring throw.
        /// </summary>
        public CustomProductInfo(string productInfo)
        {
            LicenseNameCheckSum = productInfo.Substring(0, 3);
            FreeUpgradeExpirationDate =
                new DateOnly(2010, 1, 1).AddDays(Base32ToInt32(productInfo.Substring(3, 3)));
            Quantity = (productInfo.Length != 10) ? null : Int32ToBase32Long(productInfo.Substring(6, 4));

            int Base32ToInt32(string value)
            {
                byte[] array = LicensingBase32Helper.ToBase32ByteArray(value);
                // Each byte counts as one base-32 digit, most significant first: bytes 0,1,2 give
                // 0*1024+1*32+2 = 34, so the expiry is 2010-02-04.
                return array[0] * 1024 + array[1] * 32 + array[2];
            }

            int Int32ToBase32Long(string value)
            {
                byte[] array = LicensingBase32Helper.ToBase32ByteArray(value);
                // Four digits the same way: bytes 1,0,0,0 give a quantity of 32768.
                return array[0] * 32768 + array[1] * 1024 + array[2] * 32 + array[3];
            }
        }
    }

    public LicenseData Get(string licenseName, string licenseKey)
    {
        DateOnly prevVersionReleaseDate = appSettings.GetSnapshot().Get<DateOnly>("application.releaseDate");

        var license = licenseProvider.ValidateLicenseKey(LICENSE_PARAMETERS, licenseKey);
        // An invalid key yields null rather than an expired LicenseData.
        if (license == null)
            return null;

        var productInfo = new CustomProductInfo(license.ProductInfo);
        
        // Padding to three characters with leading zeros lets a short checksum such as "7A" match
        // the stored "07A".
        bool nameOk = productInfo.LicenseNameCheckSum == LicenseUtilities.Checksum(licenseName).PadLeft(3, '0');
        if (!nameOk)
            return null;
        
        // The comparison is strict, so an expiry on the release date itself gives IsExpired
        // false.
        return new LicenseData(
            IsExpired: productInfo.FreeUpgradeExpirationDate < prevVersionReleaseDate,
            FreeUpgradeExpirationDate: productInfo.FreeUpgradeExpirationDate,
            Quantity: productInfo.Quantity,
            LicenseKeyHash: LicenseKeyHashGenerator.GenerateHash(licenseKey)
        );
    }
}
