/*
 * Registers both workplace readers as single instances, so each container hands out one shared
 * object per reader type, and returns the builder for chaining.
 */
namespace Oblatix.CyveTor.Server.Workplaces;

using Autofac;

public static class WorkplacesConfigurationExtensions
{
    public static ContainerBuilder RegisterWorkplaces(this ContainerBuilder builder)
    {
        builder.RegisterType<DayWorkplaceIntervalsReader>().
            SingleInstance();
        builder.RegisterType<DayWorkplaceSummaryReader>().
            SingleInstance();

        return builder;
    }
}
