/*
 * Builds the summary card for the port setting. It uses translated title and description with
 * English fallbacks, shows the raw stored "web.host.portNumber" string or "8080" when none is
 * stored, and provides an "ethernet-port" icon name and an action that opens the port page.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.PortNumber;

public class PortNumberConfigSummary : IConfigSummary
{
    private readonly TranslationCache _translationCache;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public PortNumberConfigSummary(TranslationCache translationCache, SettingsFileUpdater settingsFileUpdater)
    {
        _translationCache = translationCache;
        _settingsFileUpdater = settingsFileUpdater;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        // Unlike the page, the card doesn't parse the stored value, so a non-numeric entry is
        // displayed exactly as stored.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.portTitle") ?? "Port",
            _settingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080",
            translation.Mapper.GetValueOrDefault("setup.portDescription") ??
            "CyveTor Server is a web server, which responds to requests on the specified port.",
            "ethernet-port",
            nm => nm.NavigateTo(Urls.PortNumber()));
    }
}
