/*
 * Reads and writes the license kept in the global client settings. LicenseSynchronizationService
 * deserializes those settings and rebuilds the License. It returns NoLicensing for types other
 * than Licensed, and otherwise asks the validator, returning null when either step fails.
 * LicenseUpdateService verifies Licensed licenses before writing the serialized license into the
 * global settings through an updater and committing it. The module registers both services as
 * singletons.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Licensing.Internal;

class LicenseSynchronizationService
{
    private readonly GlobalAppSettings g_app_settings;
    private readonly LicenseValidator _validator;

    public LicenseSynchronizationService(
        GlobalAppSettings globalAppSettings,
        LicenseValidator validator)
    {
        g_app_settings = globalAppSettings;
        _validator = validator;
    }

    public LicensingInfo? GetLicensingInfo()
    {
        var client_settings = g_app_settings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal();

        var licensing_settings = client_settings?.Licensing;

        // Missing client settings or a missing Licensing section throws here. A null result below
        // therefore means only an unreadable license or a failed verification.
        ArgumentNullException.ThrowIfNull(licensing_settings);

        var license = Internal.License.CreateFromSerializedLicense(licensing_settings?.License);

        if (license is null)
        {
            return null;
        }

        // Only Licensed licenses reach the validator; every other type maps to NoLicensing.
        if (license.LicenseType != LicenseType.Licensed)
        {
            return LicensingInfo.NoLicensing;
        };

        var license_data = _validator.VerifyLicense(license.ID, license.Activation);

        if (license_data is null)
        {
            return null;
        }

        return new LicensingInfo(license, license_data);

    }

};

class LicenseUpdateService
{
    private readonly GlobalAppSettings g_app_settings;
    private readonly LicenseValidator _validator;

    public LicenseUpdateService(
        GlobalAppSettings globalAppSettings,
        LicenseValidator validator)
    {
        g_app_settings = globalAppSettings;
        _validator = validator;
    }

    public async Task UpdateLicense(License l, CancellationToken cancellationToken = default)
    {
        // Only Licensed licenses are verified; other types are stored without calling the
        // validator.
        if (l.LicenseType == LicenseType.Licensed &&
            _validator.VerifyLicense(l.ID, l.Activation) is null)
        {
            throw new InvalidOperationException("Invalid licensing data");
        }


        var client_settings_licensing = new ClientSettingsLicensingDto()
        {
            License = l.Serialize()
        };

        // The updater is disposed when the method returns, after the commit.
        using var global_updater = await g_app_settings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var global_client_settings_snapshot = global_updater.GetClientSettings();

        // The with-expression copies the snapshot and replaces only Global. Within it, just the
        // licensing property is overwritten, and the rest of the global settings are re-serialized
        // as they were.
        global_updater.SetClientSettings(global_client_settings_snapshot with
        {
            Global = new  DynamicSettings(global_client_settings_snapshot.Global)
                .Update(ClientSettingsDto.PropertyLicensing, client_settings_licensing)
                .Serialize()
        });

        await global_updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

};

class LicensingTextProvider
{
    public string GetText()
    {
        return "";
    }
}


public class LicenseSynchronizationServiceModule : Module
{

    protected override void Load(ContainerBuilder builder)
    {
        // Both services hold only their injected dependencies, so a single shared instance of each
        // is used.
        builder.RegisterType<LicenseSynchronizationService>().SingleInstance();
        builder.RegisterType<LicenseUpdateService>().SingleInstance();
    }
}
