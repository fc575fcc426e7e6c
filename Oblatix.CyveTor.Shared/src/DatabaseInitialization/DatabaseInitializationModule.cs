using Autofac;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization;

public class DatabaseInitializationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DatabaseUpgrades>().AsSelf().SingleInstance();
        builder.RegisterType<DatabaseInitializationService>().AsSelf().SingleInstance();
        builder.RegisterType<DocumentDatabaseConfigurator>().AsSelf().SingleInstance();
        builder.RegisterType<DatabaseSettingsSource>().AsSelf().SingleInstance();
        builder.RegisterType<DatabaseInitializationStartupService>().AsSelf().SingleInstance();
    }
}
