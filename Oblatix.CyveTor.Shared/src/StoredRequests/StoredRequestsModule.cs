using Autofac;

namespace Oblatix.CyveTor.Shared.StoredRequests;

public class StoredRequestsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<StoredRequestDatabase>().UsingConstructor(typeof(AppSettings.GlobalAppSettings)).SingleInstance();
        builder.RegisterType<StoredRequestProcessor>().SingleInstance();
    }
}
