/*
 * Startup service that derives a device name from the server URL and stores it in the global
 * settings when it differs from the stored one. StartAsync launches the update without awaiting it
 * and reports Running at once, so startup does not wait on the settings write. StopAsync has
 * nothing to undo.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Settings
{
    public class SetEnvironmentDeviceNameFromUrlService : IStartupService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public SetEnvironmentDeviceNameFromUrlService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            UpdateEnvironmentDeviceName(cancellationToken).Forget();

            return Task.FromResult(StartupServiceStartResult.Running);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        private async Task UpdateEnvironmentDeviceName(CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            string serverUrl = snapshot.GetActualServerUrl();

            string? deviceName = serverUrl.GetDeviceNameFromUrl()?.ToUpperInvariant();
            
            // The name is upper-cased before the ordinal comparison, so a URL differing only in
            // letter case causes no write; a null or empty name leaves the setting untouched.
            if (!string.IsNullOrEmpty(deviceName) && deviceName != snapshot.GetEnvironmentDeviceName())
            {
                using IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

                updater.SetEnvironmentDeviceName(deviceName);
                
                await updater.CommitAsync(cancellationToken);
            }
        }
    }
}
