/*
 * At startup, replaces the static API version bounds in ApiHelper with the api.minSupportedVersion
 * and api.maxSupportedVersion settings, keeping the current bound wherever a setting comes back
 * null; stopping does nothing.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class ApiConfigurationStartupService : IStartupService
    {
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public ApiConfigurationStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // The bounds are static, so the new values affect every later IsValidApiVersion check
            // in the process; a null setting leaves the built-in 2 or 3.
            ApiHelper.MinSupportedApiVersion = _appSettingsSnapshot.Get<int?>("api.minSupportedVersion") ?? ApiHelper.MinSupportedApiVersion;
            ApiHelper.MaxSupportedApiVersion = _appSettingsSnapshot.Get<int?>("api.maxSupportedVersion") ?? ApiHelper.MaxSupportedApiVersion;

            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
