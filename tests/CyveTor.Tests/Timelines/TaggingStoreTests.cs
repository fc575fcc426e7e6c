using Autofac;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Timelines;

/// <summary>
/// Tagging time on a server tag timeline over PostgreSQL (the client's activity edits and the day
/// view go through these services).
/// </summary>
public class TaggingStoreTests : TimelineDatabaseTestBase
{
    protected override void Register(ContainerBuilder builder) => builder.RegisterModule<TaggingModule>();

    [Fact]
    public async Task Tagging_time_overwrites_or_fills_around_tagged_time_and_deletes_by_range()
    {
        var tags = _container.Resolve<TagService>();
        var timeline = await CreateTagTimelineAsync("tl-5");
        var nine = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.FromHours(2));

        var first = await tags.SaveTagActivityAsync(timeline, null, new ActivityReaderResult(), null, "Proj A, Design", "notes",
            [ActivityTimeInterval.CreateValidOrNull(nine, nine.AddHours(2))], null, CancellationToken.None);
        Assert.Equal("Proj A, Design", first.ActivitiesAfterUpdate.Activities.Values.Single().Name);

        // 10:00-12:00 as "Proj B" cuts the first activity down to 09:00-10:00.
        var second = await tags.SaveTagActivityAsync(first.UpdatedTimeline, null, new ActivityReaderResult(), null, "Proj B, $Billable", null,
            [ActivityTimeInterval.CreateValidOrNull(nine.AddHours(1), nine.AddHours(3))], "admin", CancellationToken.None);
        Assert.True(second.ActivitiesAfterUpdate.Activities.Values.Single().IsBillable);

        // Filling 08:00-13:00 tags only the two untagged ends.
        var filled = await tags.SaveAsync(second.UpdatedTimeline, [new TagActivityToSave(null, "Proj C", null,
            ActivityTimeInterval.CreateValidOrNull(nine.AddHours(-1), nine.AddHours(4)))], TagMode.FillBlanks, null, CancellationToken.None);
        Assert.Equal(["08:00-09:00", "12:00-13:00"], filled.ActivitiesAfterUpdate.Activities.Values
            .Select(a => $"{a.StartTime:HH:mm}-{a.EndTime:HH:mm}").Order());

        // Deleting 09:30-10:30 (local time) shortens both activities it touches.
        var (_, changes) = await _container.Resolve<ActivityService>().DeleteActivitiesAsync(filled.UpdatedTimeline,
            [Interval.Create<DateTimeSeconds>(new DateTime(2026, 1, 5, 9, 30, 0), new DateTime(2026, 1, 5, 10, 30, 0))]);
        Assert.Equal(2, changes.Length);
        var times = (await Service.GetSnapshotAsync("tl-5")).Values
            .Select(c => ActivityTimeInterval.FromValues(c.NewValues)).OfType<ActivityTimeInterval>()
            .Select(i => $"{i.Start:HH:mm}-{i.End:HH:mm}").Order();
        Assert.Equal(["08:00-09:00", "09:00-09:30", "10:30-12:00", "12:00-13:00"], times);
    }
}
