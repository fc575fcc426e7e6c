/*
 * Builds the setup summary tile for administrators, showing how many the setup database lists and
 * linking to the page that adds one.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public class AddAdministratorConfigSummary(
    TranslationCache translationCache,
    SetupAdministrationService setupAdministrationService) : IConfigSummary
{
    private readonly TranslationCache _translationCache = translationCache;
    private readonly SetupAdministrationService _setupAdministrationService = setupAdministrationService;

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var administrators = await _setupAdministrationService.GetAdministratorsAsync(cancellationToken).ConfigureAwait(false);
        var administratorsCount = administrators.Length;

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // The count comes from SetupAdministrationService's filtered list, so administrators of a
        // user type that does not match the current auth setting are not counted; the English
        // strings are used only when the translation has no value for the key.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.adminTitle") ?? "Administrators",
            administratorsCount.ToString(),
            translation.Mapper.GetValueOrDefault("setup.adminDescription") ?? "You can have more than 1 administration.",
            "user-cog-2",
            nm => nm.NavigateTo(Urls.AddAdministrator("")),
            null,
            administratorsCount < 1);
    }
}
