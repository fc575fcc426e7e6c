/*
 * Registers the timeline services with Autofac. The two helpers live per lifetime scope. The
 * legacy database, the report updater and the change log index provider are single instances.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Server.Timelines.Legacy;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Server.Timelines
{
    public class TimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterType<TagEditingUserHelper>()
                .InstancePerLifetimeScope();

            builder
                .RegisterType<TimelineServiceHelper>()
                .InstancePerLifetimeScope();

            // One instance serves as itself and as IDocumentDatabase, so both share its cache.
            builder
                .RegisterType<LegacyTimelineDatabase>()
                .AsSelf()
                .As<Shared.DocumentDb.IDocumentDatabase>()
                .SingleInstance();

            // Made with the container, so the reports follow the change logs from the start.
            builder
                .RegisterType<TimelineReportUpdater>()
                .SingleInstance()
                .AutoActivate();

            builder
                .RegisterType<ServerRealTimeChangeLogIndexProvider>()
                .As<IRealTimeChangeLogIndexProvider>()
                .SingleInstance();
        }
    }
}
