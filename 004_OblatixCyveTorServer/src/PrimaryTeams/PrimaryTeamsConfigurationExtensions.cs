/*
 * Registers the saved-event observer, the updater and its scheduler in Autofac as singletons. The
 * startup service and the observer therefore share one scheduler instance.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        builder.RegisterType<PrimaryTeamSavedObserver>()
            .SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>()
            .SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>()
            .SingleInstance();

        return builder;
    }
}
