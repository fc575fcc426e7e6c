/*
 * Builds the summary card for the language setting. The card has a translated title and
 * description with English fallbacks, the long name of the currently configured display language,
 * a "globe" icon name and an action that opens the language page.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Language;

public class LanguageConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly LanguagesEnumerator _languagesEnumerator;
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;

    public LanguageConfigSummary(TranslationCache translationCache, LanguagesEnumerator languagesEnumerator, ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
    {
        _translationCache = translationCache;
        _languagesEnumerator = languagesEnumerator;
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);

        // `Single` throws unless exactly one enumerated language has a `ShortName` equal to the
        // stored display language. `GetRequiredService` throws if `GlobalAppSettings` can't be
        // resolved from the setup provider.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.languageTitle") ?? "Server language",
            _languagesEnumerator.GetAllLanguages().Single(l => l.ShortName == _setupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDisplayLanguage()).LongName,
            translation.Mapper.GetValueOrDefault("setup.languageDescription") ?? "Change display language for CyveTor Server",
            "globe",
            nm => nm.NavigateTo(Urls.Language()));
    }
}
