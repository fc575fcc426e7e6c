using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using CyveTor.Tests.Storage;
using Xunit;

namespace CyveTor.Tests.Reporting;

/// <summary>
/// The activity report of a timeline on PostgreSQL: the schema steps run at start, a report made
/// from the timeline's entities gives its activities and the seconds per group and hour, and making
/// it again after a change replaces it.
/// </summary>
public class ActivityReportDatabaseTests : IAsyncLifetime
{
    private static readonly TimeSpan Offset = TimeSpan.FromHours(1);
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task A_report_made_from_a_timeline_gives_its_activities_and_time_per_group()
    {
        var container = await _database.StartAsync();
        var reports = container.Resolve<IActivityReportDatabase>();
        var timeline = new Timeline
        {
            TimelineKey = "t-apps",
            PublishKey = "p-apps",
            OwnerId = 7,
            EnvironmentId = "env-1",
            Schema = ChangeLogSchemas.Application,
        };

        var snapshot = Snapshot(
            Group(1, "winword", "Word"),
            Group(2, "chrome", "Chrome"),
            Activity(10, 1, At(9, 30), At(10, 15)),
            Activity(11, 2, At(10, 15), At(10, 45)),
            Activity(12, 1, At(11, 0), At(11, 30)));
        await reports.ReplaceReportAsync(timeline, snapshot, new RandomSequence(5, 42), CancellationToken.None);

        var report = await reports.GetReportAsync("p-apps", CancellationToken.None);
        Assert.Equal(new RandomSequence(5, 42), report!.SubscriptionPosition);

        var activities = await reports.GetActivitiesAsync(
            new GetActivitiesQuery.General(["t-apps"], new DateTime(2026, 3, 2), new DateTime(2026, 3, 3)), CancellationToken.None).ToArrayAsync();
        Assert.Equal([10, 11, 12], activities.Select(a => a.ActivityId));
        Assert.Equal(["Word", "Chrome", "Word"], activities.Select(a => a.Group!.Name));
        Assert.Equal(At(9, 30), activities[0].StartTime);

        // The hours of 2026-03-02 in the day tables, as CommonReportingQueries.GetHourQueryByTable gives them.
        var hours = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
        {
            [new TableHourQueryKey(ActivityReportTimeGrouping.Day)] =
                [Tuple.Create(DbQueryParameter.Create("FromHour0", new DateTime(2026, 3, 2)), DbQueryParameter.Create("ToHour0", new DateTime(2026, 3, 3)))],
        };
        var top = await reports.GetTopGroupsAsync(["p-apps"], ReportGroupType.Application, null, hours, null, null, DayStartShift.Zero, null,
            CancellationToken.None);
        var names = (await reports.GetCommonGroupsAsync(top.Select(t => t.CommonId), CancellationToken.None)).ToDictionary(g => g.CommonId, g => g.Key);
        Assert.Equal([("winword", 4500d), ("chrome", 1800d)], top.Select(t => (names[t.CommonId], t.TotalSeconds)));

        // Only 10:00-11:00 (clock hours of the day table): 15 min of Word and 30 of Chrome.
        var tenToEleven = await reports.GetTopGroupsAsync(["p-apps"], ReportGroupType.Application, null, hours, null, [10], DayStartShift.Zero, null,
            CancellationToken.None);
        Assert.Equal([("chrome", 1800d), ("winword", 900d)], tenToEleven.Select(t => (names[t.CommonId], t.TotalSeconds)));

        // The Chrome activity is deleted in the timeline: the report made again has only Word.
        var changed = Snapshot(Group(1, "winword", "Word"), Group(2, "chrome", "Chrome"),
            Activity(10, 1, At(9, 30), At(10, 15)), Activity(12, 1, At(11, 0), At(11, 30)));
        await reports.ReplaceReportAsync(timeline, changed, new RandomSequence(6, 7), CancellationToken.None);
        var after = await reports.GetTopGroupsAsync(["p-apps"], ReportGroupType.Application, null, hours, null, null, DayStartShift.Zero, null,
            CancellationToken.None);
        Assert.Equal([("winword", 4500d)], after.Select(t => (names[t.CommonId], t.TotalSeconds)));
        Assert.Equal(6, (await reports.GetReportAsync("p-apps", CancellationToken.None))!.SubscriptionPosition.Sequence);
    }

    private static DateTimeOffset At(int hour, int minute) => new(2026, 3, 2, hour, minute, 0, Offset);

    private static IReadOnlyDictionary<int, Change> Snapshot(params Change[] changes) => changes.ToDictionary(c => c.EntityId);

    private static Change Group(int id, string key, string name) => new(new RandomSequence(id, 1), ChangeType.New, EntityTypes.Group, id, null,
        new EntityValues(new Dictionary<string, object> { ["key"] = key, ["name"] = name }), true, DateTime.UtcNow, null);

    private static Change Activity(int id, int groupId, DateTimeOffset start, DateTimeOffset end)
    {
        var interval = ActivityTimeInterval.CreateValidOrNull(start, end)!.CreateFieldValue();
        return new Change(new RandomSequence(id, 1), ChangeType.New, EntityTypes.Activity, id, null,
            new EntityValues(new Dictionary<string, object> { ["groupId"] = groupId, [interval.Key] = interval.Value }), true, DateTime.UtcNow, null);
    }
}
