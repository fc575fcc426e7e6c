using System.Data;
using Autofac;
using Npgsql;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// The timeline service over PostgreSQL: timelines are created, changes uploaded and read back,
/// stale writers refused, properties and the home environment set, and the change log indexes
/// kept up to date.
/// </summary>
public class TimelineStoreTests : TimelineDatabaseTestBase
{
    /// <summary>A tag (group), its tag combination (group list) and two activities tagged with it.</summary>
    private static Change[] TagAndTwoActivities(RandomSequence? lastChangeId)
    {
        var c1 = (lastChangeId ?? RandomSequence.Zero).Next();
        var c2 = c1.Next();
        var c3 = c2.Next();
        var c4 = c3.Next();
        var start = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));
        return
        [
            Change.CreateNew(c1, EntityTypes.Group, 1, Values(("key", "Project A"), ("name", "Project A"))),
            Change.CreateNew(c2, EntityTypes.GroupList, 2, Values(("groupIds", new[] { 1 }))),
            Change.CreateNew(c3, EntityTypes.Activity, 3, EntityValues.CreateNonNullValues(
                KeyValuePair.Create<string, dynamic>("groupListId", 2),
                ActivityTimeInterval.CreateValidOrNull(start, start.AddHours(1))!.CreateFieldValue())),
            Change.CreateNew(c4, EntityTypes.Activity, 4, EntityValues.CreateNonNullValues(
                KeyValuePair.Create<string, dynamic>("groupListId", 2),
                ActivityTimeInterval.CreateValidOrNull(start.AddHours(2), start.AddHours(3))!.CreateFieldValue())),
        ];
    }

    [Fact]
    public async Task Uploaded_changes_are_stored_in_order_and_read_back()
    {
        var timeline = await CreateTagTimelineAsync("tl-1");
        Assert.Null(timeline.GetLastChangeId());

        var changes = TagAndTwoActivities(null);
        timeline = await Service.AddChangesAsync(timeline, changes, Device, true);
        Assert.Equal(changes[^1].ChangeId, timeline.GetLastChangeId());
        Assert.Equal(4, timeline.PublicChangeLog!.EntityId);

        var all = await Service.GetNewPublicChangesAsync("tl-1", null, 1000);
        Assert.Equal(changes.Select(c => c.ChangeId), all.Changes.Select(c => c.ChangeId));
        var interval = ActivityTimeInterval.FromValues(all.Changes[2].NewValues);
        Assert.Equal(TimeSpan.FromHours(1), interval!.End - interval.Start);

        var afterSecond = await Service.GetNewPublicChangesAsync("tl-1", changes[1].ChangeId, 1);
        Assert.Equal([changes[2].ChangeId], afterSecond.Changes.Select(c => c.ChangeId));

        // A change id the log does not hold (same sequence, other random part) is refused.
        await Assert.ThrowsAsync<DBConcurrencyException>(() =>
            Service.GetNewPublicChangesAsync("tl-1", new RandomSequence(changes[1].ChangeId.Sequence, 1), 10));
        await Assert.ThrowsAsync<TimelineNotFoundException>(() => Service.GetNewPublicChangesAsync("missing", null, 10));

        var snapshot = await Service.GetSnapshotAsync("tl-1");
        Assert.Equal([1, 2, 3, 4], snapshot.Keys.Order());

        var index = await _container.Resolve<IChangeLogEntityChangeByEntityIdIndexDatabase>().GetAsync("tl-1", [3, 4], CancellationToken.None);
        Assert.Equal(changes[3].ChangeId.Sequence, index[4].CurrentChangeSequence);
    }

    [Fact]
    public async Task A_write_based_on_a_stale_timeline_or_change_is_refused()
    {
        var stale = await CreateTagTimelineAsync("tl-2");
        var current = await Service.AddChangesAsync(stale, TagAndTwoActivities(null), Device, true);

        // Another writer's changes came first: the same batch against the old state fails.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.AddChangesAsync(current, TagAndTwoActivities(null), Device, true));
        await Assert.ThrowsAsync<DBConcurrencyException>(() =>
            Service.SetPropertyUpdatesAsync(stale, TimelinePropertyUpdates.Empty.Set("a", "1", null, true)));

        var deleteActivity = (await Service.GetSnapshotAsync("tl-2"))[3].CreateDelete(current.GetLastChangeId()!.Next());
        current = await Service.AddChangesAsync(current, [deleteActivity], Device, true);
        Assert.DoesNotContain(3, (await Service.GetSnapshotAsync("tl-2")).Keys);

        await Assert.ThrowsAsync<DBConcurrencyException>(() => CreateTagTimelineAsync("tl-2"));
    }

    [Fact]
    public async Task Properties_and_home_environment_are_set_and_the_device_is_listed()
    {
        var timeline = await CreateTagTimelineAsync("tl-3");
        var updated = await Service.SetPropertyUpdatesAsync(timeline,
            TimelinePropertyUpdates.Empty.Set("userId", "42", "h", true));
        Assert.NotEqual(timeline.Timestamp, updated.Timestamp);

        var other = new SystemEnvironment { { "environmentId", "device-2" } };
        updated = await Service.SetHomeEnvironmentAsync(updated, "device-2", false, other);

        var read = await Service.GetTimelineAsync("tl-3");
        Assert.Equal("42", read!.Properties["userId"].Value);
        Assert.Equal("device-2", read.EnvironmentId);
        Assert.Equal(updated.Timestamp, read.Timestamp);

        var environments = await _container.Resolve<TimelineEnvironmentDatabase>().GetAllAsync();
        Assert.Equal("Laptop", read.GetDeviceDisplayName(environments.Single(e => e.Environment.EnvironmentId == "device-1")));

        using (await _container.Resolve<TimelineLockService>().LockTimelineForUpdateAsync("tl-3", TimeSpan.FromSeconds(1)))
        {
            Assert.True(_container.Resolve<TimelineLockService>().IsTimelineLocked("tl-3"));
            await Assert.ThrowsAsync<TimeoutException>(() =>
                _container.Resolve<TimelineLockService>().LockTimelineForUpdateAsync("tl-3", TimeSpan.FromMilliseconds(50)));
        }

        await Service.DeleteTimelineAsync("tl-3", TimelineService.DeleteAction.ApiRequest, null);
        Assert.Null(await Service.GetTimelineAsync("tl-3"));
    }

    [Fact]
    public async Task Legacy_updates_keep_device_source_ids()
    {
        var timeline = await Service.CreateTimelineAsync(CreateTimeline.MasterWithActivitiesUpdateProtocol(
            "tl-4", 7, "Apps", ChangeLogSchemas.Application, [], new DeviceUpdateState("k1", null), new Dictionary<int, string>(), null, Device));
        var group = Change.CreateNew(RandomSequence.Zero.Next(), EntityTypes.Group, 1, Values(("name", "Editor")));
        timeline = await Service.AddLegacyTimelineChangesAsync(timeline, [group], null, new DeviceUpdateState("k2", null),
            new Dictionary<int, string> { { 1, "app-7" } }, Device);
        Assert.Equal("k2", timeline.DeviceUpdateState!.UpdateKey);

        var known = await Service.GetChangesBySourceIdsAsync("tl-4", EntityTypes.Group, ["app-7", "app-8"]);
        var update = known["app-7"].CreateUpdate(group.ChangeId.Next(), Values(("name", "Code editor")))!;
        await Service.AddLegacyTimelineChangesAsync(timeline, [update], null, null, new Dictionary<int, string> { { 1, "app-7" } }, Device);

        Assert.Equal("Code editor", (await Service.GetChangesBySourceIdsAsync("tl-4", EntityTypes.Group, ["app-7"]))["app-7"].NewValues!.GetValue<string>("name"));
        Assert.Equal("app-7", (await Service.GetEntitySourceIdsAsync("tl-4", EntityTypes.Group, [1]))[1]);
    }
}
