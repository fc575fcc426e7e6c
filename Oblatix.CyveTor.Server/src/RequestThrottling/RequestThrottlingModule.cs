/*
 * Registers the throttling service as one shared instance, so all requests use the same throttling
 * state.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.RequestThrottling
{
    public class RequestThrottlingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RequestThrottlingService>().SingleInstance();
        }
    }
}
