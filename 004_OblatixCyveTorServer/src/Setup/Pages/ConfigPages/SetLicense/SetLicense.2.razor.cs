/*
 * Builds the license card for the setup configuration summary. It loads the current translation,
 * reads any stored license through a LicenseReader resolved from the setup database provider, and
 * maps that license to a title, a value naming the license kind, and an HTML description. The
 * card's action navigates to the license page.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Text;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

public class SetLicenseConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;

    public SetLicenseConfigSummary(
        TranslationCache translationCache,
        ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
    {
        _translationCache = translationCache;
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

        // A null result means no license is stored, and every later branch handles that case.
        var license = _setupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetExistingLicense();

        var title = translation.Mapper.GetValueOrDefault("setup.licenseTitle").MustNotBeNull();
        // Picks one of three outcomes: no license, a trial license, or any other type, which is
        // shown as professional.
        var value = (license == null
            ? translation.Mapper.GetValueOrDefault("setup.noLicense")
            : license.Input.Type == LicenseType.Trial
                ? translation.Mapper.GetValueOrDefault("administration.license.trialLicense")
                : translation.Mapper.GetValueOrDefault("administration.license.professionalLicense")).MustNotBeNull();
        var description = GetDescription(translation, license);

        return new ConfigSummaryViewModel(
            Title: title,
            Value: value,
            Description: description,
            IconName: "award",
            Action: nav => nav.NavigateTo(Urls.License()),
            ButtonText: null,
            IsRequired: license == null || license.Input.Type == LicenseInput.Trial.Type);
    }

    /// <summary>
    /// Returns an HTML fragment of up to three lines with bold values (name, free upgrade date,
    /// number of licenses), joined by br tags. Each line whose value is null is skipped, and with
    /// no license the result is an empty string.
    /// </summary>
    private string GetDescription(Translation translation, StoredLicense? license)
    {
        StringBuilder stringBuilder = new();

        if (license?.Input.Name != null)
        {
            stringBuilder.Append(translation.Mapper.GetValueOrDefault("name"));
            stringBuilder.Append(": ");
            stringBuilder.Append("<b>");
            // The license holder's name is HTML-encoded because it is placed inside markup; the
            // translated labels and formatted values are not encoded.
            stringBuilder.Append(WebUtility.HtmlEncode(license.Input.Name));
            stringBuilder.Append("</b>");
            stringBuilder.Append("<br/>");
        }

        if (license != null)
        {
            if (license.Store.UpgradeUntilDate != null)
            {
                stringBuilder.Append(translation.Mapper.GetValueOrDefault("administration.license.freeUpgradeExpirationDate"));
                stringBuilder.Append(": ");
                stringBuilder.Append("<b>");
                // The format string is given no culture argument, so the day and month names
                // follow the current culture.
                stringBuilder.Append(license.Store.UpgradeUntilDate.Value.ToString("dddd, MMMM dd yyyy"));
                stringBuilder.Append("</b>");
                stringBuilder.Append("<br/>");
            }
        }

        if (license != null)
        {
            if (license.Store.NumberOfLicenses != null)
            {
                stringBuilder.Append(translation.Mapper.GetValueOrDefault("administration.license.noOfLicenses"));
                stringBuilder.Append(": ");
                stringBuilder.Append("<b>");
                stringBuilder.Append(license.Store.NumberOfLicenses.Value.ToString());
                // The last line gets no trailing br.
                stringBuilder.Append("</b>");
            }
        }

        return stringBuilder.ToString();
    }
}
