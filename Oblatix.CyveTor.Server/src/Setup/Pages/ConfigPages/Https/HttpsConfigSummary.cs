/*
 * Builds the HTTPS entry on the setup summary. It shows Yes or No depending on whether the stored
 * protocol is exactly "https", along with a description and an action that opens the HTTPS page.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Https;

public class HttpsConfigSummary(
    SettingsFileUpdater settingsFileUpdater,
    TranslationCache translationCache)
    : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        const string title = "HTTPS";
        // A missing protocol setting counts as "http" and shows No. Each translated label falls
        // back to English text when its key is absent.
        var value = (settingsFileUpdater.GetSnapshot().Get("web.host.protocol") ?? "http") == "https" ? (translation.Mapper.GetValueOrDefault("yes") ?? "Yes") : (translation.Mapper.GetValueOrDefault("no") ?? "No");
        var description = translation.Mapper.GetValueOrDefault("setup.httpsDescription") ??
                          "Using SSL is recommended, especially if you are going to use CyveTor Server over the Internet.";
        const string icon = "lock";
        Action<NavigationManager> action = nm => nm.NavigateTo(Urls.Https());
        return new(title, value, description, icon, action, null, false);
    }
}
