using Autofac;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Registers the timeline services; the store (ITimelineDatabase and
/// ChangeLogCache, and the change log index databases) comes from the storage plugin.
/// </summary>
public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TimelineService>().As<ITimelineService>().AsSelf().SingleInstance();
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<TimelineChangesAdded>())
            .As<IObserver<TimelineChangesAdded>>().As<IObservable<TimelineChangesAdded>>().ExternallyOwned();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
        builder.RegisterType<ChangeLogIndexUpdaters>().SingleInstance();
        builder.RegisterType<SnapshotIndexes>().SingleInstance();
        builder.RegisterType<ExternalSources.TimelineSourceRegistry>().SingleInstance();
        builder.RegisterType<DataRetention.DataRetentionStartupService>().AsSelf().SingleInstance();
    }
}
