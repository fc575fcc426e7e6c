/*
 * Registers the client state container as a singleton, so states persist across requests.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ClientStates;

public class ClientStatesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientStateContainer>().SingleInstance();
    }
}
