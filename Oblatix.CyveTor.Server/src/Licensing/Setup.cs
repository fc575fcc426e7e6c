/*
 * Reads and stores the application's license in the global client settings. LicenseReader takes
 * the licensing section from a global settings snapshot and transforms it back. It then parses the
 * license text and, for non-trial licenses, asks ILicenseDataProvider for data by name and key.
 * LicenseWriter checks professional licenses with the same provider, then transforms the formatted
 * license and commits it into the global settings. LicensingModule registers both classes as
 * single instances in Autofac.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Licensing
{
    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    internal class LicenseReader
    {
        private readonly ILicenseDataProvider _licenseDataProvider;
        private readonly GlobalAppSettings _appSettings;

        public LicenseReader(
            GlobalAppSettings appSettings,
            ILicenseDataProvider licenseDataProvider)
        {
            _appSettings = appSettings;
            _licenseDataProvider = licenseDataProvider;
        }

        public License GetCurrent()
        {
            var licensingDto = _appSettings.GetSnapshotForGlobalScope(null, false)
                .GetClientSettings()
                ?.DeserializeGlobal()
                ?.Licensing;
            // Settings are stored in transformed form, so they are transformed back before
            // parsing; missing client settings or a missing licensing section pass null through here.
            ClientSettingsTransformer.TransformBackClfs(licensingDto);
            // LicenseInput.Parse receives null when no licensing DTO exists, and a null input ends
            // with no license.
            var input = LicenseInput.Parse(licensingDto?.License);
            if (input == null)
                return null;

            // A trial license returns the shared License.Trial without consulting the data
            // provider.
            if (input.Type == LicenseType.Trial)
                return License.Trial;

            // A null result from the provider for this name and key means no license is returned.
            var data = _licenseDataProvider.Get(input.Name, input.Key);
            if (data == null)
                return null;

            return new License(input, data);
        }
    }

    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    internal class LicenseWriter
    {
        private readonly ILicenseDataProvider _licenseDataProvider;
        private readonly GlobalAppSettings _appSettings;

        public LicenseWriter(
            GlobalAppSettings appSettings,
            ILicenseDataProvider licenseDataProvider)
        {
            _appSettings = appSettings;
            _licenseDataProvider = licenseDataProvider;
        }

        public async Task WriteAsync(LicenseInput licenseInput, CancellationToken cancellationToken = default)
        {
            // Only professional licenses are checked against the provider before writing; other
            // types are stored without that check.
            if (licenseInput.Type == LicenseType.Professional)
            {
                var licenseData = _licenseDataProvider.Get(licenseInput.Name, licenseInput.Key);
                if (licenseData == null)
                {
                    throw new InvalidOperationException("Invalid license data");
                }
            }

            var client = new ClientSettings.Dto.ClientSettingsLicensingDto { License = licenseInput.Format() };

            // The DTO is transformed before storage, which pairs with TransformBackClfs in
            // LicenseReader.
            ClientSettingsTransformer.TransformClfs(client);

            using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
            var clientSettings = updater.GetClientSettings();
            // Only Global is replaced in the copied settings record; its new value is the existing
            // global settings with the licensing entry updated through DynamicSettings.
            updater.SetClientSettings(clientSettings with
            {
                Global = new DynamicSettings(clientSettings.Global)
                    .Update("licensing", client)
                    .Serialize()
            });
            // The commit runs before the using declaration disposes the updater at the end of the
            // method.
            await updater.CommitAsync(cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    public class LicensingModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // As single instances, one reader and one writer are shared across all resolutions;
            // each holds only its injected dependencies.
            builder.RegisterType<LicenseReader>()
                .SingleInstance();
            builder.RegisterType<LicenseWriter>()
                .SingleInstance();
        }
    }
}
