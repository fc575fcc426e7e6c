/*
 * Registers OvertimeService with Autofac as one instance shared across the container.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public class OvertimeModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<OvertimeService>().SingleInstance();
    }
}
