using Autofac;
using Oblatix.CyveTor.Shared.Http.HttpRequestSending;

namespace Oblatix.CyveTor.Shared.Http;

public class HttpModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<HttpRequestSenderCache>().AsSelf().SingleInstance();
    }
}
