/*
 * Builds the authentication entry of the setup summary: a title, the current authentication type
 * as its value, a description, and an action that opens the authentication page. Each text comes
 * from the translation mapper and falls back to a fixed English string when its key is absent.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Authentication;

public class AuthenticationTypeConfigSummary : IConfigSummary
{
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly TranslationCache _translationCache;

    public AuthenticationTypeConfigSummary(
        SettingsFileUpdater settingsFileUpdater,
        TranslationCache translationCache)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationCache = translationCache;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

        // This flag picks the value text: true gives the Windows users label and false gives the
        // CyveTor Server users label.
        var isWindowsAuth = _settingsFileUpdater.GetSnapshot().IsWindowsAuthentication();
        
        var resource =
            translation.Mapper.GetValueOrDefault("setup.authTitle")
            ?? "Authentication";
        
        var title =
            isWindowsAuth
                ? translation.Mapper.GetValueOrDefault("setup.windowsUsers") ?? "Windows users"
                : translation.Mapper.GetValueOrDefault("setup.cyveTorServerUsers") ?? "CyveTor Server users";
    
        var description =
            translation.Mapper.GetValueOrDefault("setup.authDescription")
            ?? "Use “Windows users” if this machine and users are part of the same domain.";

        var container = "users";

        return new ConfigSummaryViewModel(
            Title: resource,
            Value: title,
            Description: description,
            IconName: container,
            Action: nm => nm.NavigateTo(Urls.Authentication())
        );
    }
}
