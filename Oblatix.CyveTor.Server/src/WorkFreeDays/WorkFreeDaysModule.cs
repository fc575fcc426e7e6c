/*
 * Registers the work-free-days client, service, automatic-load scheduler and automatic-load
 * service with Autofac. Each is a single instance shared by everything that resolves it.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

public class WorkFreeDaysModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<WorkFreeDaysHttpClient>().SingleInstance();
        builder.RegisterType<WorkFreeDaysService>().SingleInstance();

        builder.RegisterType<WorkFreeDaysAutomaticLoadScheduler>().SingleInstance();
        builder.RegisterType<WorkFreeDaysAutomaticLoadService>().SingleInstance();
    }
}
