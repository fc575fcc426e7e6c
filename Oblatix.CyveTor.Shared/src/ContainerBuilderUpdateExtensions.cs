using Autofac;
using Oblatix.CyveTor.Shared.Ioc.Autofac;

namespace Oblatix.CyveTor.Shared;

public static class ContainerBuilderUpdateExtensions
{
    /// <summary>
    /// Adds the builder's registrations to a container built with container updates enabled; see
    /// <see cref="ContainerUpdateExtensions.UpdateContainer"/>.
    /// </summary>
    public static void Update(this ContainerBuilder builder, IContainer container) => builder.UpdateContainer(container);
}
