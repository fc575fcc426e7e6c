/*
 * Registers the change generator with Autofac as one shared instance per container.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public class LegacyTimelinesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LegacyTimelineChangeGenerator>().SingleInstance();
	}
}
