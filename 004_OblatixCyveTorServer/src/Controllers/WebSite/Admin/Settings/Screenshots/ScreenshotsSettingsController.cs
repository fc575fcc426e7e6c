/*
 * Provides an authorized UI endpoint pair for reading and changing the global screenshot settings.
 * Both actions first check that the caller may edit screenshot settings. They then read the
 * authentication type from a settings snapshot to decide how much to show or change. Writes go
 * through an updater for the global scope, which is committed to take effect and then disposed.
 * Under OpenIdConnect, reads hide the directory and retention, and saves are skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGet("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            var settings = snapshot.GetScreenshotsSettings();
            // Under OpenIdConnect only Enabled is filled in, so Dir and KeepDays stay null in the
            // response.
            if (snapshot.AuthenticationType() == "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = settings.Enabled,
                };
            }
            return new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled,
                KeepDays = settings.KeepDays,
                Dir = settings.Dir,
            };
        }

        [HttpPost("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            // No branch runs for OpenIdConnect, so the request returns without error and stores
            // nothing.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // When isPathDefault is true, the submitted path is dropped and null is stored
                    // in its place, whatever it contained.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
                    await updater.CommitAsync();
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // Disabling changes only the enabled flag instead of writing a whole settings
                    // object.
                    updater.SetScreenshotsEnabled(false);
                    await updater.CommitAsync();
                }
            }
        }
    }

    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }
        public string? Dir { get; set; }
        public int? KeepDays { get; set; }
    }
}
