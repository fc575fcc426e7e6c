/*
 * Builds the summary entry for running the server as a Windows service, and its button installs or
 * uninstalls depending on the current state. The state is read once when the view model is built,
 * so the value, button text and action all reflect that moment. A failed install or uninstall
 * surfaces as a UserDisplayException carrying a translation key.
 */
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using System.ServiceProcess;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.InstallAsService;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class InstallAsServiceConfigSummary(TranslationCache translationCache)
    : IConfigSummary
{
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // Presence is decided only by the exact service name "CyveTor Server"; a service
        // registered under any other name reads as not installed.
        var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "CyveTor Server");
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken);
        var title = translation.Mapper.GetValueOrDefault("setup.installedAsServiceTitle") ?? "Installed as service";
        var value = service != null ?
            (translation.Mapper.GetValueOrDefault("yes") ?? "Yes") :
            (translation.Mapper.GetValueOrDefault("no") ?? "No");
        var description = translation.Mapper.GetValueOrDefault("setup.installedAsServiceDescription") ??
                          "If CyveTor Server is installed as a service, it will be started with OS start. If it is not installed as a service, you have to start it manually.";
        var icon = "monitor-check";
        // The action is chosen from the state read above: Install when no such service exists,
        // otherwise Uninstall. The NavigationManager argument is ignored.
        Action<NavigationManager>? action = service == null ? _ => Install() : _ => Uninstall();
        var buttonText = service == null
            ? translation.Mapper.GetValueOrDefault("setup.installAsServiceButtonText")
            : translation.Mapper.GetValueOrDefault("setup.uninstallAsServiceButtonText");
        // Passed as the last view-model argument; it is true exactly when the service is not
        // installed.
        var hideCopyButton = service == null;
        return new(title, value, description, icon, action, buttonText, hideCopyButton);
    }

    /// <summary>
    /// WindowsServiceHelper.Install reports failure by returning false, and that is turned into an
    /// exception keyed for the translated message "setup.errorInstallingService".
    /// </summary>
    private static void Install()
    {
        if (!WindowsServiceHelper.Install())
        {
            throw new UserDisplayException("setup.errorInstallingService");
        }
    }

    /// <summary>
    /// Mirrors Install: a false result from the helper becomes a UserDisplayException with the
    /// uninstall error key.
    /// </summary>
    private static void Uninstall()
    {
        if (!WindowsServiceHelper.Uninstall())
        {
            throw new UserDisplayException("setup.errorUninstallingService");
        }
    }
}
