/*
 * Registers the screenshot services with Autofac; ScreenshotsDatabase resolves to the same single
 * instance whether requested as itself or as IDocumentDatabase.
 */
using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Screenshots
{
    public class ScreenshotsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ScreenshotsDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
            
            builder.RegisterType<ScreenshotsDeleteService>().SingleInstance();
            builder.RegisterType<ScreenshotListUpdateStateService>().SingleInstance();
            builder.RegisterType<ScreenshotListUpdateStateReaderService>().SingleInstance();
            builder.RegisterType<ScreenshotGenerateThumbnailsService>().SingleInstance();
            // Per lifetime scope, so each scope gets its own diagnostics service and with it its
            // own update lock.
            builder.RegisterType<ScreenshotsDiagnosticsService>().InstancePerLifetimeScope();
            builder.RegisterType<ScreenshotUrlProvider>().SingleInstance();
            builder.RegisterType<ScreenshotUrlProviderFactory>().SingleInstance();
        }
    }
}
