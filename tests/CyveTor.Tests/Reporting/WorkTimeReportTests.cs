using Autofac;
using Autofac.Features.ResolveAnything;
using CyveTor.Tests.Mailing;
using CyveTor.Tests.Storage;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Users;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Reporting;

/// <summary>
/// The day work summaries that the work-time reports read, over PostgreSQL: computer usage
/// uploaded to a timeline and reported, read back per user and day under the work time settings.
/// </summary>
public class WorkTimeReportTests : IAsyncLifetime
{
    private static readonly DateOnly Monday = new(2026, 3, 2);
    private static readonly SystemEnvironment Device = new() { { "environmentId", "device-1" }, { "deviceName", "Laptop" } };
    private readonly PostgreSqlTestDatabase _database = new();
    private IContainer _container = null!;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        _container = await _database.StartAsync(registerStorage: builder =>
        {
            // As AutofacConfiguratorFactory does: the server's registrations and its modules.
            builder.RegisterServer(new GlobalAppSettings().GetSnapshot(), registerHttpClient: false);
            builder.RegisterAssemblyModules(typeof(WebModule).Assembly);
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
            new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
            new PostgreSqlChangeLogIndexDatabaseServiceProvider().RegisterServices(builder);
            // The mail views that the server's Startup adds, which the leave services' mails use.
            builder.RegisterMailRendering();
        });
        // As the database initialisation does at a server start for every document store.
        foreach (var store in _container.Resolve<IEnumerable<IDocumentDatabase>>())
            store.Configure();
    }

    public Task DisposeAsync() => _database.DisposeAsync();

    private IUserDatabase Users => _container.Resolve<IUserDatabase>();

    [Fact]
    public async Task Work_time_follows_the_active_time_source_and_only_archived_users_expect_nothing_after_their_last_day()
    {
        var ann = await Users.SaveAsync(User("ann@example.com"));
        var bob = await Users.SaveAsync(User("bob@example.com").Archive());
        foreach (var user in new[] { ann, bob })
        {
            // 9:00-12:00 at the computer, away from 10:00 to 10:30.
            await ReportComputerUsageAsync(user.UserId,
                Activity(10, At(9, 0), At(10, 0), true), Activity(11, At(10, 0), At(10, 30), false), Activity(12, At(10, 30), At(12, 0), true));
        }

        await SetWorkTimeAsync(ActiveTimeSource.ActiveComputerUsage);
        var summaries = await ReadAsync();
        Assert.Equal(TimeSpan.FromHours(2.5), (TimeSpan)summaries[ann.UserId][0].WorkTime);
        Assert.Equal(TimeSpan.FromHours(0.5), (TimeSpan)summaries[ann.UserId][0].AwayTime);
        // Tuesday has no activity: the active user is still expected at work, the archived one not.
        Assert.Equal(TimeSpan.FromHours(8), (TimeSpan)summaries[ann.UserId][1].ExpectedWorkTime);
        Assert.Equal(TimeSpan.Zero, (TimeSpan)summaries[bob.UserId][1].ExpectedWorkTime);

        // Computer usage as the source counts the whole span from the first to the last activity.
        await SetWorkTimeAsync(ActiveTimeSource.ComputerUsage);
        Assert.Equal(TimeSpan.FromHours(3), (TimeSpan)(await ReadAsync())[ann.UserId][0].WorkTime);
    }

    private async Task<Dictionary<int, Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard.DayWorkSummary[]>> ReadAsync() =>
        await _container.Resolve<DayWorkSummaryReader>().GetAsync(DayWorkSummaryQuery.GroupByUser(Monday, Monday.AddDays(1)));

    private async Task SetWorkTimeAsync(ActiveTimeSource source)
    {
        using var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings { Source = source });
        await updater.CommitAsync(CancellationToken.None);
    }

    private async Task ReportComputerUsageAsync(int userId, params Change[] activities)
    {
        var timeline = await _container.Resolve<ITimelineService>().CreateTimelineAsync(
            CreateTimeline.ServerMaster("cu-" + userId, null, Device, userId, "Computer usage", ChangeLogSchemas.ComputerUsage, null, Device));
        var group = new Change(new RandomSequence(1, 1), ChangeType.New, EntityTypes.Group, 1, null,
            new EntityValues(new Dictionary<string, object> { ["key"] = "usage", ["name"] = "Usage" }), true, DateTime.UtcNow, null);
        await _container.Resolve<IActivityReportDatabase>().ReplaceReportAsync(timeline,
            activities.Append(group).ToDictionary(c => c.EntityId), new RandomSequence(20, 1), CancellationToken.None);
    }

    private static ServerUser User(string email) =>
        ServerUser.CreateNew("CyveTor", email, email, email, email, null, null, null, null, 0);

    private static DateTimeOffset At(int hour, int minute) => new(2026, 3, 2, hour, minute, 0, TimeSpan.FromHours(1));

    private static Change Activity(int id, DateTimeOffset start, DateTimeOffset end, bool isActive)
    {
        var interval = ActivityTimeInterval.CreateValidOrNull(start, end)!.CreateFieldValue();
        return new Change(new RandomSequence(id, 1), ChangeType.New, EntityTypes.Activity, id, null,
            new EntityValues(new Dictionary<string, object> { ["groupId"] = 1, ["isActive"] = isActive, [interval.Key] = interval.Value }), true,
            DateTime.UtcNow, null);
    }
}
