using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Xunit;

namespace CyveTor.Tests.Reporting;

/// <summary>
/// Which timelines give active time under each active time source setting.
/// </summary>
public class WorkTimelineTests
{
    [Theory]
    [InlineData(ActiveTimeSource.ComputerUsage, false, true)]
    [InlineData(ActiveTimeSource.ActiveComputerUsage, false, true)]
    [InlineData(ActiveTimeSource.Tag, true, false)]
    [InlineData(ActiveTimeSource.Both, true, true)]
    public void Tags_and_computer_usage_count_as_active_time_as_the_source_says(ActiveTimeSource source, bool tagsCount, bool computerUsageCounts)
    {
        var settings = new ServerActiveTimeSettings { Source = source };

        var tags = WorkTimeline.Create(Timeline(ChangeLogSchemas.Tag), DayStartShift.Zero, settings).Times;
        var usage = WorkTimeline.Create(Timeline(ChangeLogSchemas.ComputerUsage), DayStartShift.Zero, settings).Times;

        Assert.Equal(tagsCount, tags.ActiveTimes.Any());
        Assert.Equal(computerUsageCounts, usage.ActiveTimes.Any());
        // Tagged time is kept whatever the source, for the untagged time reports.
        Assert.Single(tags.TaggedTimes);
    }

    private static ActivityTimeTimeline Timeline(ChangeLogSchema schema)
    {
        var start = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        return new ActivityTimeTimeline(7, "device-1", schema.Type.Name, start.DateTime, start.AddHours(1).DateTime,
            [new ActivityTime("p-1", 1, 1, true, start, start.AddHours(1))]);
    }
}
