using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Sql;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// The rules a batch of uploaded changes must follow before it is stored, and how the snapshot
/// (each entity's current state) follows the changes.
/// </summary>
public class ChangeLogSnapshotTests
{
    private static EntityValues Values(params (string Key, object Value)[] values) =>
        new(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());

    private static Change New(RandomSequence id, string type, int entityId, EntityValues values) =>
        new(id, ChangeType.New, type, entityId, null, values, false, DateTime.UtcNow, null);

    [Fact]
    public void Changes_must_follow_the_last_change_by_sequence()
    {
        var c1 = RandomSequence.Zero.Next();
        var snapshot = ChangeLogSnapshot.Empty.Apply([New(c1, EntityTypes.Group, 1, Values(("name", "A")))]);

        Assert.Throws<ArgumentException>(() => snapshot.Apply([New(c1, EntityTypes.Group, 2, Values(("name", "B")))]));
        Assert.Throws<ArgumentException>(() => snapshot.Apply([New(c1.Next().Next(), EntityTypes.Group, 2, Values(("name", "B")))]));
        Assert.Equal(2, snapshot.Apply([New(c1.Next(), EntityTypes.Group, 2, Values(("name", "B")))]).LastSequence);
    }

    [Fact]
    public void New_needs_an_unused_id_and_update_or_delete_an_existing_entity()
    {
        var c1 = RandomSequence.Zero.Next();
        var snapshot = ChangeLogSnapshot.Empty.Apply([New(c1, EntityTypes.Group, 1, Values(("name", "A")))]);
        var c2 = c1.Next();

        Assert.Throws<ArgumentException>(() => snapshot.Apply([New(c2, EntityTypes.Group, 1, Values(("name", "B")))]));
        Assert.Throws<ArgumentException>(() => snapshot.Apply(
            [new Change(c2, ChangeType.Update, EntityTypes.Group, 5, null, Values(("name", "B")), false, DateTime.UtcNow, null)]));
        Assert.Throws<ArgumentException>(() => snapshot.Apply(
            [new Change(c2, ChangeType.Delete, EntityTypes.Activity, 1, null, null, false, DateTime.UtcNow, null)]));

        var deleted = snapshot.Apply([snapshot.Entities[1].CreateDelete(c2)]);
        Assert.Throws<ArgumentException>(() => deleted.Apply(
            [new Change(c2.Next(), ChangeType.Update, EntityTypes.Group, 1, null, Values(("name", "C")), false, DateTime.UtcNow, null)]));
        Assert.Throws<ArgumentException>(() => deleted.Apply([New(c2.Next(), EntityTypes.Group, 1, Values(("name", "C")))]));
    }

    [Fact]
    public void Updates_fold_into_the_snapshot_and_hold_only_changed_values()
    {
        var c1 = RandomSequence.Zero.Next();
        var snapshot = ChangeLogSnapshot.Empty.Apply([New(c1, EntityTypes.Group, 1, Values(("name", "A"), ("color", "red")))]);

        Assert.Null(snapshot.Entities[1].CreateUpdate(c1.Next(), Values(("name", "A"))));

        var update = snapshot.Entities[1].CreateUpdate(c1.Next(), Values(("name", "B"), ("color", "red")))!;
        Assert.Equal(["name"], update.NewValues!.Keys);
        Assert.Equal("A", update.OldValues!.GetValue<string>("name"));

        var after = snapshot.Apply([update]).Entities[1];
        Assert.Equal("B", after.NewValues!.GetValue<string>("name"));
        Assert.Equal("red", after.NewValues!.GetValue<string>("color"));
        Assert.Equal(update.ChangeId, after.ChangeId);
    }

    [Fact]
    public void Uploaded_change_resource_round_trips_and_schema_is_resolved()
    {
        var change = New(RandomSequence.Zero.Next(), EntityTypes.Activity, 3, Values(("groupId", 1)));
        var back = V3ChangeResource.Create(change).CreateChange();
        Assert.Equal(change.ChangeId, back.ChangeId);
        Assert.Equal(ChangeType.New, back.ChangeType);
        Assert.Equal(1, back.NewValues!.GetValue<int>("groupId"));

        var tagSchema = new V3TimelineSchemaResource { Name = "CyveTor/Tags", Version = "1.0.0.0" }.CreateSchema();
        Assert.Equal(ChangeLogSchemas.Tag.Type, tagSchema!.Type);
        var custom = new V3TimelineSchemaResource { Name = "Custom/Thing" }.CreateSchema();
        Assert.Equal(ChangeLogSchemas.Group.Type, custom!.Type.BaseType);
    }

    [Fact]
    public void Property_updates_set_and_delete_in_order()
    {
        var properties = new Dictionary<string, TimelineProperty> { { "a", TimelineProperty.Create("a", "1") } };
        var updates = TimelinePropertyUpdates.Empty.Set("b", "2", "h2", true).Delete("a").Set("c", "3", null, false);
        var result = updates.ApplyTo(properties);
        Assert.Equal(["b", "c"], result.Keys.Order());
        Assert.Equal("h2", result["b"].ValueHash);
        Assert.False(result["c"].IsPublic);
    }
}
