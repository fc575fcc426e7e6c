/*
 * Builds the license card for the setup summary. It reads the translation texts and the current
 * license through the setup database's service provider, then fills a ConfigSummaryViewModel. The
 * value shows no license, trial or professional, and the description lists name, free upgrade end
 * date and quantity as HTML. The card is required while there is no license or only a trial, and
 * its action opens the license page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.SetLicense;

public class SetLicenseConfigSummary : IConfigSummary {
    private readonly TranslationCache _translationCache;
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;

    public SetLicenseConfigSummary(
        TranslationCache translationCache,
        ISetupDatabaseServiceProvider setupDatabaseServiceProvider) {
        _translationCache = translationCache;
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
    }
    
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken) {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
                
        var license = _setupDatabaseServiceProvider
            .GetRequiredService<LicenseReader>()
            .GetCurrent();
        
        var value =  translation.Mapper.GetValueOrDefault("setup.licenseTitle").MustNotBeNull();
        // Three cases: a null license gives setup.noLicense, the trial type gives trialLicense,
        // and any other type gives professionalLicense.
        var statusValue = (license == null
            ? translation.Mapper.GetValueOrDefault("setup.noLicense")
            : license.Input.Type == LicenseInput.Trial.Type
                ? translation.Mapper.GetValueOrDefault("administration.license.trialLicense")
                : translation.Mapper.GetValueOrDefault("administration.license.professionalLicense")).MustNotBeNull();
        
        var description = GetDescription(translation, license);
        var icon = "award";
        Action<NavigationManager> action = (nm) => {
            nm.NavigateTo(Urls.License(""));
        };
        
        return new ConfigSummaryViewModel(
            value!,
            statusValue!,
            description!,
            icon,
            action,
            default,
            license == null || license.Input.Type == LicenseInput.Trial.Type
        );
        
        // Each present part adds a translated label, a colon and the bold value followed by a line
        // break; the quantity part has no trailing break because it comes last. With no license
        // the result is an empty string, not null.
        string? GetDescription(Translation translation, License? license) {
            var sb = new StringBuilder();

            if (license?.Input.Name != null) {
                sb.Append(translation.Mapper.GetValueOrDefault("name"));
                sb.Append(": ");
                sb.Append("<b>");
                sb.Append(license.Input.Name);
                sb.Append("</b>");
                sb.Append("<br/>");
            }

            if (license is { Data.FreeUpgradeExpirationDate: not null }) {
                sb.Append(translation.Mapper.GetValueOrDefault("administration.license.freeUpgradeExpirationDate"));
                sb.Append(": ");
                sb.Append("<b>");
                // Uses the current culture with full weekday and month names, a two-digit day and
                // a four-digit year.
                sb.Append(license.Data.FreeUpgradeExpirationDate.Value.ToString("dddd, MMMM dd yyyy"));
                sb.Append("</b>");
                sb.Append("<br/>");
            }

            if (license is { Data.Quantity: not null }) {
                sb.Append(translation.Mapper.GetValueOrDefault("administration.license.noOfLicenses"));
                sb.Append(": ");
                sb.Append("<b>");
                sb.Append(license.Data.Quantity.Value);
                sb.Append("</b>");
            }

            return sb.ToString();
        }  
    }
}
