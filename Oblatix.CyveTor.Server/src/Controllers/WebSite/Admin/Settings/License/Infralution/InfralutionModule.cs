/*
 * Registers both license types as single instances in Autofac. One InfralutionLicenseProvider
 * therefore serves every ILicenseDataProvider request and gets the shared EncryptedLicenseProvider
 * through its constructor.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.CyveTor.Server.Licensing;
using Infralution.Licensing;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

using System.Reflection;

[Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
internal class InfralutionModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<EncryptedLicenseProvider>().SingleInstance();
        builder.RegisterType<InfralutionLicenseProvider>().As<ILicenseDataProvider>().SingleInstance();
    }
}
