/*
 * Autofac module that registers the timeline, client-state, tag-combination and screenshot
 * controller helpers per lifetime scope: resolutions within one scope share an instance, and
 * separate scopes each get their own.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.Shared;

namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public class ServerApiModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TimelinesHandlerHelper>().InstancePerLifetimeScope();
            builder.RegisterType<TimelineHandlerHelper>().InstancePerLifetimeScope();
            builder.RegisterType<ClientStateControllerHelper>().InstancePerLifetimeScope();
            builder.RegisterType<TagCombinationListControllerHelper>().InstancePerLifetimeScope();
            builder.RegisterType<ScreenshotsControllerHelper>().InstancePerLifetimeScope();
        }
    }
}
