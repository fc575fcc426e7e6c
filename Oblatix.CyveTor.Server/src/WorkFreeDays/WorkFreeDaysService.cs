/*
 * Saves a list of work-free days into application settings. With multitenancy on, they go to a
 * User scope keyed by the current tenant's UserId; otherwise they go to the global scope. The
 * updater is committed inside a using block and disposed afterwards.
 */
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

public class WorkFreeDaysService
{
    public static string WorkFreeDayDateFormat = "yyyy-MM-dd";
    private readonly ITenantAccessor _tenantAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IMultitenancySettings _multitenancySettings;

    public WorkFreeDaysService(ITenantAccessor tenantAccessor,
        GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings)
    {
        _tenantAccessor = tenantAccessor;
        _globalAppSettings = globalAppSettings;
        _multitenancySettings = multitenancySettings;
    }

    public async Task SaveAsync(WorkDayWithName[] days, CancellationToken cancellationToken)
    {
        // The scope choice decides where the days live: per user in multitenant mode, shared by
        // everyone otherwise.
        var updater = _multitenancySettings.Enabled switch
        {
            true => await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", _tenantAccessor.Tenant.UserId.ToString()) }, null,
                cancellationToken).ConfigureAwait(false),
            _ => await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false)
        };

        using (updater)
        {
            // Each day is converted with SpecialWorkDaySettings.Create before being set on the
            // updater. CommitAsync runs only after that conversion succeeds.
            updater.SetWorkFreeDays(days.Select(SpecialWorkDaySettings.Create).ToArray());
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
