/*
 * Registers Uris with Autofac so that anything asking for IUris receives it.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Links;

public class LinksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<Uris>().As<IUris>();
	}
}
