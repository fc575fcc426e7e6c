/*
 * Registers the license provider and the installation license service in Autofac as single shared
 * instances, so the service's constructor receives that one provider and every caller shares it.
 */
using Autofac;

internal class LicensingModule : Module
{
    #region Overridden methods

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LocalLicenseProvider>().SingleInstance();
        builder.RegisterType<CyveTorInstallationLicenseService>().As<IInstallationLicenseService>().SingleInstance();
    }

    #endregion Overridden methods
}
