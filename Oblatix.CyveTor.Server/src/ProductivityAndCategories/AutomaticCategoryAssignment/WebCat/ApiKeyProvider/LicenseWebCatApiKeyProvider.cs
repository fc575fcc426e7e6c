/*
 * Derives the WebCat API key from the current license. A missing or expired license gives null and
 * a trial license gives the trial key provider's value; any other license gives the Base64 form of
 * the MD5 hash of the license key's UTF-8 bytes.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

[Obfuscation(Exclude = false)]
internal class LicenseWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseReader _licenseReader;
    private readonly WebCatTrialLicenseKeyProvider _webCatTrialLicenseKeyProvider;

    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    /// <summary>
    /// Dependencies are resolved from the service provider instead of being injected directly.
    /// </summary>
    public LicenseWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _webCatTrialLicenseKeyProvider = serviceProvider.GetRequiredService<WebCatTrialLicenseKeyProvider>();
    }

    public async Task<string?> GetAsync()
    {
        var license = _licenseReader.GetCurrent();
        if (license is null || license.Data.IsExpired)
        {
            return null;
        }

        if (license.Input.Type == LicenseType.Trial)
        {
            var licenseKey = await _webCatTrialLicenseKeyProvider.Get();
            return licenseKey;
        }

        // MD5 yields 16 bytes, so this key is always a 24-character Base64 string.
        return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(license.Input.Key)));
    }
}
