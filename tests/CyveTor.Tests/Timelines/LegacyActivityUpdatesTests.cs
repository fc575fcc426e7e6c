using Autofac;
using CyveTor.Tests.Timelines;
using Oblatix.CyveTor.Server.LegacyTimelines;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// A legacy (V2) device uploads its entities by its own source ids: the change generator turns
/// them into changes numbered after the timeline's last ones, updates and deletes find their entity
/// through the source id map, and a repeated source id is refused.
/// </summary>
public class LegacyActivityUpdatesTests : TimelineDatabaseTestBase
{
    protected override void Register(ContainerBuilder builder) => builder.RegisterType<LegacyTimelineChangeGenerator>();

    private static readonly DateTimeOffset Nine = new(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));

    private async Task<Timeline> UploadAsync(Timeline timeline, ActivityUpdatesResource upload)
    {
        var changes = await _container.Resolve<LegacyTimelineChangeGenerator>().CreateChangesAsync(timeline, upload, CancellationToken.None);
        return await Service.AddLegacyTimelineChangesAsync(timeline, changes.Changes, null,
            new DeviceUpdateState(upload.NewUpdateKey, null), changes.SourceIdMap, Device);
    }

    [Fact]
    public async Task UploadsCreateUpdateAndDeleteEntitiesBySourceId()
    {
        var timeline = await Service.CreateTimelineAsync(CreateTimeline.MasterWithActivitiesUpdateProtocol(
            "legacy-1", 7, "Tags", ChangeLogSchemas.Tag, [], new DeviceUpdateState("k0", null), new Dictionary<int, string>(), null, Device));

        timeline = await UploadAsync(timeline, new ActivityUpdatesResource
        {
            NewUpdateKey = "k1",
            Groups = [new GroupResource { GroupId = "g-a", DisplayName = "Project A", DisplayKey = "Project A" }],
            GroupLists = [new GroupListResource { GroupListId = "gl-a", GroupIds = ["g-a"] }],
            Activities =
            [
                new ActivityResource { ActivityId = "a-1", GroupListId = "gl-a", StartTime = Nine, EndTime = Nine.AddHours(1) },
                new ActivityResource { ActivityId = "a-2", GroupListId = "gl-a", StartTime = Nine.AddHours(2), EndTime = Nine.AddHours(3) },
                // An activity without a valid time range gives no change.
                new ActivityResource { ActivityId = "a-bad", GroupListId = "gl-a", StartTime = Nine, EndTime = Nine },
            ],
        });
        Assert.Equal(4, timeline.GetLastChangeId()!.Sequence);
        Assert.Equal("k1", timeline.DeviceUpdateState.UpdateKey);

        var activities = await Service.GetChangesBySourceIdsAsync("legacy-1", EntityTypes.Activity, ["a-1", "a-2", "a-bad"]);
        Assert.Equal(["a-1", "a-2"], activities.Keys.Order());
        var groupListId = (await Service.GetChangesBySourceIdsAsync("legacy-1", EntityTypes.GroupList, ["gl-a"]))["gl-a"].EntityId;
        Assert.Equal(groupListId, activities["a-1"].NewValues!.GetValue<int?>("groupListId"));

        // The second upload moves a-1 and deletes a-2; both keep their entity ids.
        timeline = await UploadAsync(timeline, new ActivityUpdatesResource
        {
            NewUpdateKey = "k2",
            Activities = [new ActivityResource { ActivityId = "a-1", GroupListId = "gl-a", StartTime = Nine.AddMinutes(30), EndTime = Nine.AddHours(1) }],
            DeletedActivityIds = ["a-2", "never-sent"],
        });
        Assert.Equal(6, timeline.GetLastChangeId()!.Sequence);

        var after = await Service.GetChangesBySourceIdsAsync("legacy-1", EntityTypes.Activity, ["a-1", "a-2"]);
        Assert.Equal(activities["a-1"].EntityId, after["a-1"].EntityId);
        Assert.Equal(Nine.AddMinutes(30), ActivityTimeInterval.FromValues(after["a-1"].NewValues)!.Start);
        Assert.Equal(ChangeType.Delete, after["a-2"].ChangeType);
        var snapshot = await Service.GetSnapshotAsync("legacy-1");
        Assert.DoesNotContain(activities["a-2"].EntityId, snapshot.Keys);

        // An upload that names one activity twice is refused before anything is written.
        await Assert.ThrowsAsync<ArgumentException>(() => UploadAsync(timeline, new ActivityUpdatesResource
        {
            Activities =
            [
                new ActivityResource { ActivityId = "a-1", StartTime = Nine, EndTime = Nine.AddHours(1) },
                new ActivityResource { ActivityId = "a-1", StartTime = Nine, EndTime = Nine.AddHours(2) },
            ],
        }));
        Assert.Equal(6, (await Service.GetTimelineAsync("legacy-1"))!.GetLastChangeId()!.Sequence);
    }
}
