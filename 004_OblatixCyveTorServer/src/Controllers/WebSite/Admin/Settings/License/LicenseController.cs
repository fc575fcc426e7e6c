/*
 * Exposes the license settings over ui-api/license: GET reads the current license, GET check
 * validates a name and key without saving them, and POST stores a trial or professional license.
 * Every action requires the EditSettings operation. GET and check answer an unauthorized caller
 * with null or an empty result, while POST asserts and so fails. Reading goes through
 * LicenseReader, checking through ILicenseDataProvider, and saving through LicenseWriter. The two
 * view models at the end are the request and response shapes.
 */
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseDataProvider _licenseDataProvider;
    private readonly LicenseReader _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    
    /// <summary>
    /// Dependencies are resolved from the provider with GetRequiredService, so a missing
    /// registration throws when the controller is constructed.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }
    
    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // An unauthorized caller gets a null body instead of an error status.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) is false)
        {
            return null;
        }
        
        var license = _licenseReader.GetCurrent();
        if (license is null)
        {
            return null;
        }
        
        // The trial view carries only the type and quantity; name, key, upgrade date and hash are
        // left null.
        if(license.Input.Type == LicenseType.Trial)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Data.Quantity
            };
        }

        // ToDateTime(TimeOnly.MinValue) turns the DateOnly upgrade date into midnight of that day;
        // a null date stays null.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Input.Name,
            LicenseKey = license.Input.Key,
            FreeUpgradeExpirationDate = license.Data.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Data.Quantity,
            LicenseKeyHash = license.Data.LicenseKeyHash
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings) is false)
        {
            return LicenseCheckResult.Null;
        }
        
        try
        {
            // Both inputs are trimmed and kept null if null, so " ABC " is checked as "ABC".
            var licenseState = _licenseDataProvider.Get(licenseName?.Trim(), licenseKey?.Trim());
            // No state means Invalid. Expiry is tested before the data is used, so an expired
            // license never reports its quantity.
            return licenseState is not null 
                ? licenseState.IsExpired 
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(null, licenseState.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), licenseState.Quantity)
                : LicenseCheckResult.InvalidLicenseKey;
        }
        catch(SHA1EncryptionNotSupportedException)
        {
            // A key that needs SHA1 support reports SHA1NotSupported instead of propagating the
            // exception.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }
    
    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        // Unlike Get and Check, this call rejects an unauthorized caller rather than returning
        // quietly.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseInput license;
        // Only "license" and "trial" are written; any other value, including null, returns without
        // changing the stored license.
        switch (viewModel.LicenseType)
        {
            case "license":
                license = LicenseInput.Professional(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                license = LicenseInput.Trial;
                break;
            default:
                return;
        }
        
        await _licenseWriter
            .WriteAsync(license, cancellationToken)
            .ConfigureAwait(false);
    }
}

public class LicensePostViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
}

public class LicenseViewModel
{
    public string? LicenseType { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string? LicenseKeyHash { get; set; }
}
