/*
 * Checks a license key for one server and turns it into an installation license.
 * LocalLicenseProvider validates the key under a fixed resource name. The decoded key data is
 * split into a three-character server code, a day count and an optional user count, and the server
 * code must match the one derived from the server id. Expiry is judged against the date in the
 * global settings, not the system clock.
 */
using System;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared.AppSettings;

internal class CyveTorInstallationLicenseService : IInstallationLicenseService
{
    #region Fields

    private readonly string _resourceName = "CyveTor.Licence";

    private readonly LocalLicenseProvider _licensing;
    private readonly GlobalAppSettings _globalAppSettings;

    #endregion Fields

    public CyveTorInstallationLicenseService(
        LocalLicenseProvider licensing, GlobalAppSettings globalAppSettings)
    {
        _licensing = licensing;
        _globalAppSettings = globalAppSettings;
    }

    public InstallationLicense? GetLicense(string serverId, string licenseKey)
    {
        // Today is read from the TodayDate setting of a fresh settings snapshot, so expiry follows
        // that setting value.
        DateOnly today = _globalAppSettings.GetSnapshot(null, false).Get<DateOnly>(
            GlobalSetting.TodayDate);

        // Passing the resource name makes the provider first replace its static current license
        // information and then validate the key. A null result means the key did not validate.
        ProductLicense license = _licensing.GetLicenseFromKey(_resourceName, licenseKey);
        if (license == null)
        {
            return null;
        }

        LicenseKeyData licenseKeyData = new LicenseKeyData(license.KeyData);
        // Example: a server code of "7" becomes "007" before it is compared with the first three
        // characters of the key data. Any mismatch yields null rather than an expired license.
        bool isServerMatching = licenseKeyData.ServerCode == LicenseUtilities.GetServerCode(serverId).PadLeft(3, '0');
        if (!isServerMatching)
        {
            return null;
        }

        // The first argument is true only when the expiry date is strictly before today, so on the
        // expiry day itself it is false.
        return new InstallationLicense(licenseKeyData.ExpirationDate < today, licenseKeyData.ExpirationDate, licenseKeyData.MaxActiveUsers, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class LicenseKeyData
    {
        private readonly string _serverCode;
        private readonly DateOnly _expirationDate;
        private readonly int? _maxActiveUsers;

        public string ServerCode
        {
            get
            {
                return _serverCode;
            }
        }

        public DateOnly ExpirationDate
        {
            get
            {
                return _expirationDate;
            }
        }

        public int? MaxActiveUsers
        {
            get
            {
                return _maxActiveUsers;
            }
        }

        public LicenseKeyData(string keyData)
        {
            _serverCode = keyData.Substring(0, 3);
            // Characters 3 to 5 give the days after the base date, so the key data needs at least
            // six characters or Substring throws. Only key data of exactly ten characters carries
            // a user count; any other length leaves it null.
            _expirationDate = new DateOnly(2000, 1, 1).AddDays(DecodeDays(keyData.Substring(3, 3)));
            _maxActiveUsers = keyData.Length == 10 ? DecodeUserCount(keyData.Substring(6, 4)) : null;
        }

        private static int DecodeDays(string text)
        {
            byte[] values = KeyEncoding.Decode(text);
            // The three decoded values are weighted 1024, 32 and 1, most significant first. For
            // values 1, 2 and 3 that is 1024 + 64 + 3 = 1091 days.
            return values[0] * 32 * 32 + values[1] * 32 + values[2];
        }

        private static int DecodeUserCount(string text)
        {
            byte[] values = KeyEncoding.Decode(text);
            // Uses the same base-32 weighting over four values, 32768, 1024, 32 and 1, so values
            // 0, 0, 1, 4 give 36 users.
            return values[0] * 32 * 32 * 32 + values[1] * 32 * 32 + values[2] * 32 + values[3];
        }
    }
}
