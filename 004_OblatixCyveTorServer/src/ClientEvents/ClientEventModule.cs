/*
 * An Autofac module that registers ClientEventSender as a single shared instance.
 */
using Autofac;
using Microsoft.AspNetCore.SignalR;

namespace Oblatix.CyveTor.Server.ClientEvents
{
    public class ClientEventModule : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientEventSender>().SingleInstance();
        }
    }
}
