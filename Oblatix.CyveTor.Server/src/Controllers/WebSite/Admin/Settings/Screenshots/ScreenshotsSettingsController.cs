/*
 * Serves the admin screenshot settings at ui-api/screenshotsSettings by reading and writing the
 * global app settings. Both actions first run the EditScreenshotsSettings authorization check on
 * the request token. When the authentication type is OpenIdConnect, the read returns only the
 * enabled flag and the write stores nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IGlobalAppSettingsSnapshot appSettingsSnapshot,
    GlobalAppSettings globalAppSettings)
    : Controller
{
    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var appSettings = globalAppSettings.GetSnapshot();

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = appSettings.GetScreenshotsSettings();

        // Don't show these settings if authentication type is open id connect
        if (appSettings.AuthenticationType() == "OpenIdConnect")
        {
            // Dir and KeepDays are left null, so the client gets only Enabled.
            return new ScreenshotsSettingsViewModel { Enabled = screenshotsSettings.Enabled };
        }

        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(
        bool screenshotsEnabled,
        string path,
        bool isPathDefault,
        int? daysLimitValue
    )
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Settings are only saved if auth type is not openIdConnect
        if (appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled == true)
            {
                // Enabling replaces the whole screenshot settings. A default path is stored as a
                // null dir, and daysLimitValue (for example 30, or null) goes straight into
                // keepDays.
                using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync();

                updater.SetScreenshotsSettings(new ScreenshotsSettings(
                    enabled: true,
                    dir: isPathDefault ? null : path,
                    keepDays: daysLimitValue,
                    maximumDisplayedDaysInAge: null,
                    true
                ));

                // Nothing is persisted until CommitAsync, and the using disposes the updater after
                // the commit.
                await updater.CommitAsync();
            }
            else
            {
                // Disabling calls only SetScreenshotsEnabled(false), so the path and day values in
                // the request are ignored.
                using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync();

                updater.SetScreenshotsEnabled(screenshotsEnabled);

                await updater.CommitAsync();
            }
        }
    }
}
