/*
 * Registers the team services with Autofac, each as a single shared instance per container. They
 * cover team garbage collection, member checks, the team source registry, refreshing teams from
 * external sources, and the Active Directory team reader.
 */
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

namespace Oblatix.CyveTor.Server.Teams;

public static class TeamsConfigurationExtensions
{
	public static ContainerBuilder RegisterTeams(this ContainerBuilder builder)
	{
		builder.RegisterType<TeamGarbageCollector>().SingleInstance();
		builder.RegisterType<TeamGarbageCollectorScheduler>().SingleInstance();
		builder.RegisterType<TeamGarbageCollectorTeamSavedObserver>().SingleInstance();
		builder.RegisterType<TeamMembersChecker>().SingleInstance();

		builder.RegisterType<TeamSourceRegistry>().SingleInstance();
		builder.RegisterType<ExternalSourceTeamRefreshScheduler>().SingleInstance();
		// The refresh scheduler takes this service through its constructor, so both registrations
		// are needed.
		builder.RegisterType<ExternalSourceTeamRefreshService>().SingleInstance();
		builder.RegisterType<ActiveDirectoryExternalSourceTeamReader>().SingleInstance();
		builder.RegisterType<ExternalSourceTeamUserSavedObserver>().SingleInstance();

		// Returns the builder so registrations can be chained.
		return builder;
	}
}
