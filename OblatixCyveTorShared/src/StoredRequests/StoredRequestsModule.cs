using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.StoredRequests;

public class StoredRequestsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<StoredRequestDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<StoredRequestsStartupService>().AsSelf().SingleInstance();
    }
}
