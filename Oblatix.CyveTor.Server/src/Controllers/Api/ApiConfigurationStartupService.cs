/*
 * At startup, replaces the static minimum and maximum API versions in ApiHelper with configured
 * values; stopping does nothing.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ApiConfigurationStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // A missing setting leaves the current bound in place, so the defaults of minimum 2 and
        // maximum 3 survive an empty configuration.
        ApiHelper.MinSupportedApiVersion = appSettingsSnapshot.Get<int?>("api.minSupportedVersion") ?? ApiHelper.MinSupportedApiVersion;
        ApiHelper.MaxSupportedApiVersion = appSettingsSnapshot.Get<int?>("api.maxSupportedVersion") ?? ApiHelper.MaxSupportedApiVersion;
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
