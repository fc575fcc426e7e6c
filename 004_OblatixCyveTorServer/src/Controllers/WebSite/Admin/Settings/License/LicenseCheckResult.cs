/*
 * The outcome of checking a license name and key: an error code, or the free-upgrade expiration
 * date and quantity. Shared static instances cover the fixed outcomes.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{        
    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }
	
    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    /// <summary>
    /// Has no error and no data. The controller returns it when the caller lacks settings
    /// permission, so an unauthorized check looks different from an invalid key.
    /// </summary>
    public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
    public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
}
