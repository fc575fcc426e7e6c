/*
 * Registers the change generator with Autofac as one instance shared container-wide.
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
