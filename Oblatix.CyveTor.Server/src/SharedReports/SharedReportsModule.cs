/*
 * Registers the shared reports database as a singleton, also exposed as IDocumentDatabase, plus
 * one Reactive Subject for SharedReportSaved notifications.
 */
using Autofac;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.SharedReports
{
    /// <summary>
    /// Autofac module that registers services for the SharedReports plugin.
    /// </summary>
    public class SharedReportsModule : Module
    {
        /// <inheritdoc/>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SharedReportsDatabase>()
                .AsSelf()
                .As<IDocumentDatabase>()
                .SingleInstance();
            // The same instance serves both interfaces, so values pushed through IObserver reach
            // every IObservable subscriber.
            builder.RegisterInstance(new System.Reactive.Subjects.Subject<SharedReportSaved>())
                .As<IObservable<SharedReportSaved>>()
                .As<IObserver<SharedReportSaved>>();
        }
    }
}
