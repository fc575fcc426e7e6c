/*
 * Exposes two GET endpoints behind [Authorize] around the global app setting "screenshots.blur".
 * One reports whether that setting holds no value, and the other deletes it and commits the
 * change.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.MigrateBlurToClientSettings;

[Route("ui-api/migrateBlurToClientSettings")]
[Authorize]
public class MigrateBlurToClientSettingsController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;

    public MigrateBlurToClientSettingsController(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings)
    {
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
    }

    [HttpGet]
    public bool Get()
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        // True when the snapshot has no value for the key (missing or null), and false when one is
        // stored.
        return !globalAppSettings.Get<bool?>("screenshots.blur").HasValue;
    }

    [HttpGet]
    [Route("delete")]
    public async Task Delete()
    {
        // With multitenancy enabled the default updater is used, otherwise the global-scope one.
        // It is disposed in finally even if Delete or CommitAsync throws, but a failure while
        // obtaining it leaves nothing to dispose.
        var updater = _multitenancySettings.Enabled
            ? await _globalAppSettings.GetUpdaterAsync()
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
        try
        {
            updater.Delete("screenshots.blur");
            await updater.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            updater?.Dispose();
        }
    }
}
