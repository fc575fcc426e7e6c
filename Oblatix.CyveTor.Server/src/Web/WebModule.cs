/*
 * Registers the web services with Autofac: one task runner for the whole container, and one
 * request state, URL helper and web request per lifetime scope.
 */
using Autofac;
using Oblatix.CyveTor.Server.Web.ScopedTasks;

namespace Oblatix.CyveTor.Server.Web
{
	public class WebModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<AutofacLifetimeScopeTaskRunner>().As<IScopedTaskRunner>().SingleInstance();
			builder.RegisterType<RequestSate>().As<IRequestSate>().InstancePerLifetimeScope();
			builder.RegisterType<UrlHelper>().InstancePerLifetimeScope();
			builder.RegisterType<WebRequest>().As<IWebRequest>().InstancePerLifetimeScope();
		}
	}
}
