/*
 * Autofac module registering the settings services as container-wide singletons; the two database
 * types resolve both as themselves and as IDocumentDatabase, so both appear among all
 * IDocumentDatabase registrations.
 */
using Autofac;
using Oblatix.CyveTor.Server.Settings.Migrations;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Settings
{
    public class SettingsServiceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LegacyServerSettingsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

            builder.RegisterType<MigrateLegacyUserSettingsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

            builder.RegisterType<PredefinedSmtpProviderDic>().SingleInstance();

            builder.RegisterType<DefaultSettingsMigrationService>().SingleInstance();
        }
    }
}
