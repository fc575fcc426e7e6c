using System.Text;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using CyveTor.Tests.Mailing;
using CyveTor.Tests.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.Personal;

/// <summary>
/// A user's own requests (auto tags and search) posted to ui-api/requests as the web app
/// posts them, over PostgreSQL, with the server's modules and handlers registered as the server
/// registers them.
/// </summary>
public sealed class PersonalRequestsTests : IAsyncLifetime
{
    private readonly PostgreSqlTestDatabase _database = new();
    private readonly string _translationsDir = Path.Combine(Path.GetTempPath(), "cyvetor-translations-" + Guid.NewGuid().ToString("N"));
    private IContainer _container = null!;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        _container = await _database.StartAsync(registerStorage: builder =>
        {
            builder.RegisterAssemblyModules(typeof(SecurityModule).Assembly);
            builder.RegisterMediator([typeof(UiRequestsController).Assembly]);
            builder.RegisterType<AutofacLifetimeScopeTaskRunner>().As<IScopedTaskRunner>().SingleInstance();
            builder.RegisterInstance(TimeProvider.System);
            builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
            // RegisterMailing gives the server, here keeping the mails.
            builder.RegisterMailRendering();
            builder.RegisterType<RecordingMailSender>().As<IMailSender>().AsSelf().SingleInstance();
            // As ServerModule registers it (that module does not compile yet).
            builder.RegisterType<TimelineViewPropertiesRegistry>().As<ITimelineViewPropertiesReader, ITimelineViewPropertiesRegistry>().SingleInstance();
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
            new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
            new PostgreSqlChangeLogIndexDatabaseServiceProvider().RegisterServices(builder);
        });
        // No translations come with the server's sources: an empty English one, so texts fall back
        // to their English defaults.
        Directory.CreateDirectory(_translationsDir);
        await File.WriteAllTextAsync(Path.Combine(_translationsDir, "en.json"), "{}");
        _container.Resolve<GlobalAppSettings>().AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("translations.path", _translationsDir)));
        // As the database initialisation does at a server start: every document store configured.
        foreach (var store in _container.Resolve<IEnumerable<IDocumentDatabase>>())
            store.Configure();
    }

    public async Task DisposeAsync()
    {
        await _database.DisposeAsync();
        Directory.Delete(_translationsDir, true);
    }

    [Fact]
    public async Task AnAutoTagMadeFromAnActivityIsSavedMergedEditedExportedAndImported()
    {
        var (user, context) = await AddUserAsync("ann@example.com");
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(context);
        var device = _container.Resolve<GlobalAppSettings>().GetSnapshot().GetCurrentSystemEnvironment();
        await _container.Resolve<ITimelineService>().CreateTimelineAsync(
            CreateTimeline.ServerMaster("apps-1", null, device, user.UserId, "Apps", ChangeLogSchemas.Application, null, device));

        // The first one creates the user's auto tag timeline; the second one, with the same name,
        // notes and billable flag, adds its rule to the same auto tag; a repeat adds nothing.
        await PostAsync(new SaveNewAutoTagRequest("apps-1", null, "Mail", "inbox", true, "Outlook", null, false, null));
        await PostAsync(new SaveNewAutoTagRequest("apps-1", null, "Mail", "inbox", true, null, "Calendar", false, null));
        await PostAsync(new SaveNewAutoTagRequest("apps-1", null, "Mail", "inbox", true, "Outlook", null, false, null));

        var settings = Assert.IsType<GetAutoTagSettingsResponse>(await PostAsync(new GetAutoTagSettingsRequest(null))).AutoTagSettingsModel;
        var autoTag = Assert.Single(settings.AutoTags);
        Assert.Equal(("Mail", "inbox", true, GetAutoTagSettingsAutoTagModelType.Regular, 1), (autoTag.Name, autoTag.Notes, autoTag.IsBillable, autoTag.AutoTagModelType, autoTag.Order));
        Assert.Equal(["Outlook", null], autoTag.Rules.Select(r => r.Group));
        Assert.All(autoTag.Rules, r => Assert.Equal(("CyveTor/Applications", false), (r.Timeline.SchemaName, r.Timeline.IsTimelineKeyGlobal)));

        // The whole set saved back as edited: an Append auto tag, matching every auto tag but "Mail".
        var edited = new AutoTagSettingsModel(
            [ToSaveModel(autoTag), ToSaveModel(autoTag) with
            {
                Id = "remote", Name = "Remote", AutoTagModelType = SaveAutoTagSettingsAutoTagModelType.Append,
                AutoTagModelApplyTo = SaveAutoTagSettingsAutoTagModelApplyTo.NotSelected, ApplyToTheseAutoTags = ["Mail"], Order = 2,
            }],
            120, false, true, false, true, "{}");
        await PostAsync(new SaveAutoTagSettingsRequest(edited, null));

        var saved = Assert.IsType<GetAutoTagSettingsResponse>(await PostAsync(new GetAutoTagSettingsRequest(null))).AutoTagSettingsModel;
        Assert.Equal((120, false, true, false, true), (saved.AutoFillInSeconds, saved.CopyTagsToAutoTags, saved.MarkConjecture, saved.MatchFirst, saved.AppendRuleData));
        Assert.Equal(["Mail", "Remote"], saved.AutoTags.Select(a => a.Name));
        Assert.Equal((GetAutoTagSettingsAutoTagModelType.Append, GetAutoTagSettingsAutoTagModelApplyTo.NotSelected, 2),
            (saved.AutoTags[1].AutoTagModelType, saved.AutoTags[1].AutoTagModelApplyTo, saved.AutoTags[1].Order));
        var names = Assert.IsType<GetAutoTagResponse>(await PostAsync(new GetAutoTagRequest("remote", null)));
        Assert.Equal(["Mail"], names.AutoTags);

        // Exported and imported again, the settings read the same.
        var export = Assert.IsType<ExportAutoTagSettingsResponse>(await PostAsync(new ExportAutoTagSettingsRequest(edited)));
        var imported = Assert.IsType<ImportAutoTagSettingsResponse>(await PostAsync(new ImportAutoTagSettingsRequest(export.ExportJson))).AutoTagSettingsModel!;
        Assert.Equal(JsonSerializer.Serialize(saved with { AutoTags = [] }), JsonSerializer.Serialize(imported with { AutoTags = [] }));
        Assert.Equal(saved.AutoTags.Select(a => (a.Id, a.Name, a.Color, a.Rules.Length)), imported.AutoTags.Select(a => (a.Id, a.Name, a.Color, a.Rules.Length)));
        Assert.Null(Assert.IsType<ImportAutoTagSettingsResponse>(await PostAsync(new ImportAutoTagSettingsRequest("{ not json"))).AutoTagSettingsModel);
    }

    [Fact]
    public async Task ADaysAutoTagsBecomeTheUsersTags()
    {
        var (user, context) = await AddUserAsync("bob@example.com");
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(context);
        var timelines = _container.Resolve<ITimelineService>();
        var nine = await CreateAppsTimelineAsync("apps-2", user);
        await PostAsync(new SaveNewAutoTagRequest("apps-2", null, "Mail", null, true, "Outlook", null, false, null));
        var autoTagTimeline = (await timelines.GetTimelinesAsync()).Single(t => t.OwnerId == user.UserId && t.Schema.Type.Name == "CyveTor/AutoTags");

        var response = Assert.IsType<TransferAutoTagsToTagsResponse>(
            await PostAsync(new TransferAutoTagsToTagsRequest(new DateOnly(2026, 3, 2), null, "overwrite", autoTagTimeline.TimelineKey)));

        Assert.Equal(TransferAutoTagsToTagsResultCode.Success, response.ResultCode);
        var tagTimeline = (await timelines.GetTimelinesAsync()).Single(t => t.OwnerId == user.UserId && t.Schema.Type.Name == "CyveTor/Tags");
        var snapshot = (await timelines.GetSnapshotAsync(tagTimeline.TimelineKey)).Values.ToArray();
        var activity = Assert.Single(snapshot, c => c.EntityType == EntityTypes.Activity);
        var interval = ActivityTimeInterval.FromValues(activity.NewValues)!;
        Assert.Equal((nine, nine.AddMinutes(30)), (interval.Start, interval.End));
        Assert.Equal(["Mail", "$Billable"], snapshot.Where(c => c.EntityType == EntityTypes.Group).Select(c => (string)c.NewValues!.GetValue<string>("name")!));
    }

    [Fact]
    public async Task SearchedActivitiesAreStreamedAndTaggedAllAtOnce()
    {
        var (user, context) = await AddUserAsync("cid@example.com");
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(context);
        var nine = await CreateAppsTimelineAsync("apps-3", user);
        var search = new SearchParams("CyveTor/Applications", null!, "@outlook", new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 2), null, true, false);

        var lines = Assert.IsType<string>(await PostAsync(new SearchRequest(search)))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
        Assert.Equal(["date", "activity", "loadMore"], lines.Select(l => l.GetProperty("$type").GetString()));
        Assert.Equal("Outlook", lines[1].GetProperty("title").GetString());

        // One activity a page: the page the load-more query asks for holds the activity the first page left out.
        var page = search with { Filter = "", MaxCount = 1 };
        var first = Assert.IsType<string>(await PostAsync(new SearchRequest(page))).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
        page = page with { MaxEndTime = first[^1].GetProperty("nextSearchQuery").GetProperty("maxEndTime").GetDateTime() };
        var second = Assert.IsType<string>(await PostAsync(new SearchRequest(page))).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement);
        Assert.Equal(["Code", "Outlook"], first.Concat(second).Where(l => l.GetProperty("$type").GetString() == "activity").Select(l => l.GetProperty("title").GetString()));

        await PostAsync(new SearchTagAllAsRequest(search, null, "inbox", "Mail", false, "Overwrite"));
        var timelines = _container.Resolve<ITimelineService>();
        var tagTimeline = (await timelines.GetTimelinesAsync()).Single(t => t.OwnerId == user.UserId && t.Schema.Type.Name == "CyveTor/Tags");
        var activity = Assert.Single((await timelines.GetSnapshotAsync(tagTimeline.TimelineKey)).Values, c => c.EntityType == EntityTypes.Activity);
        var interval = ActivityTimeInterval.FromValues(activity.NewValues)!;
        Assert.Equal((nine, nine.AddMinutes(30)), (interval.Start, interval.End));

        // Deleting all untagged ones that the search finds leaves the activity just tagged.
        var untagged = search with { OnlyUntagged = true };
        Assert.DoesNotContain("\"activity\"", Assert.IsType<string>(await PostAsync(new SearchRequest(untagged))));
        await PostAsync(new SearchDeleteAllRequest(untagged));
        Assert.Contains("\"Outlook\"", Assert.IsType<string>(await PostAsync(new SearchRequest(search))));
    }

    [Fact]
    public async Task TheCalendarShowsTheUsersAndTheirDaysOverAWiderWindow()
    {
        var (user, context) = await AddUserAsync("dee@example.com");
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(context);

        var calendar = Assert.IsType<GetCalendarChartResponse>(await PostAsync(new GetCalendarChartRequest(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31))));

        Assert.Equal((user.UserId, true), (calendar.Users[0].UserId, calendar.Users[0].CanBeEdited));
        Assert.Empty(calendar.Leaves);
        Assert.Equal((new DateOnly(2025, 9, 1), new DateOnly(2026, 9, 30)), (calendar.DateInfoItems[0].Date, calendar.DateInfoItems[^1].Date));
        Assert.Equal(DayWorkTypeEnumModel.Weekend, calendar.DateInfoItems.Single(d => d.Date == new DateOnly(2026, 3, 7)).DayType.Type);
    }

    [Fact]
    public async Task TheLeaveChartCountsWeekendDaysAsWeekends()
    {
        // A content editor too, who may edit leave.
        var (user, _) = await AddUserAsync("eve@example.com");
        await _container.Resolve<ServerRoleDatabase>().AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.ContentEditor.ServerRoleId), default, user.UserId);
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(await _container.Resolve<UserContextFactory>().CreateAsync(user));
        var vacation = await _container.Resolve<LeaveTypeDatabase>().SaveAsync(LeaveType.CreateNew("Vacation", "#03C988"), default);
        // Friday to Monday: two workdays and a weekend.
        await _container.Resolve<LeaveService>().CreateAsync(user.UserId, new DateOnly(2026, 3, 6), new DateOnly(2026, 3, 9), vacation.Id, DayFractionType.FullDay, null);

        var chart = Assert.IsType<GetPersonalLeaveChartResponse>(await PostAsync(new GetPersonalLeaveChartRequest(2026)));

        var header = Assert.Single(chart.HeaderItems);
        Assert.Equal((4, 2, 2, 0), (header.TotalDays, header.TotalWorkdays, header.TotalWeekendsDays, header.TotalWorkFreeDays));
    }

    /// <summary>An applications timeline as the client uploads it: Outlook 09:00-09:30, then Code 09:30-10:00 (+01:00).</summary>
    private async Task<DateTimeOffset> CreateAppsTimelineAsync(string timelineKey, ServerUser user)
    {
        var timelines = _container.Resolve<ITimelineService>();
        var device = _container.Resolve<GlobalAppSettings>().GetSnapshot().GetCurrentSystemEnvironment();
        var apps = await timelines.CreateTimelineAsync(
            CreateTimeline.ServerMaster(timelineKey, null, device, user.UserId, "Apps", ChangeLogSchemas.Application, null, device));
        var nine = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(1));
        var id = RandomSequence.Zero;
        await timelines.AddChangesAsync(apps,
        [
            Change.CreateNew(id = id.Next(), EntityTypes.Group, 1, Values(("key", "outlook.exe"), ("name", "Outlook"), ("color", "#0072C6"))),
            Change.CreateNew(id = id.Next(), EntityTypes.Group, 2, Values(("key", "code.exe"), ("name", "Code"), ("color", "#23A9F2"))),
            Change.CreateNew(id = id.Next(), EntityTypes.Activity, 3, EntityValues.CreateNonNullValues(KeyValuePair.Create<string, dynamic>("groupId", 1),
                ActivityTimeInterval.CreateValidOrNull(nine, nine.AddMinutes(30))!.CreateFieldValue())),
            Change.CreateNew(id = id.Next(), EntityTypes.Activity, 4, EntityValues.CreateNonNullValues(KeyValuePair.Create<string, dynamic>("groupId", 2),
                ActivityTimeInterval.CreateValidOrNull(nine.AddMinutes(30), nine.AddMinutes(60))!.CreateFieldValue())),
        ], device, true);
        return nine;
    }

    /// <summary>An administrator's context; made current in the test method itself, so it flows into what the method calls.</summary>
    private async Task<(ServerUser User, UserContext Context)> AddUserAsync(string email)
    {
        var user = await _container.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("CyveTor", email, email, email, null, null, null, null, null, 1));
        await _container.Resolve<ServerRoleDatabase>().AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), default, user.UserId);
        return (user, await _container.Resolve<UserContextFactory>().CreateAsync(user));
    }

    private static EntityValues Values(params (string Key, object Value)[] values) =>
        new(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());

    private static SaveAutoTagSettingsAutoTagModel ToSaveModel(GetAutoTagSettingsAutoTagModel a) =>
        new(a.Id, a.Name, a.Notes, a.IsBillable, "#" + a.Color,
            a.Rules.Select(r => new SaveAutoTagSettingsAutoTagRuleModel(r.Id,
                new SaveAutoTagSettingsAutoTagRuleTimelineModel(r.Timeline.SchemaName, r.Timeline.TimelineKey, r.Timeline.IsTimelineKeyGlobal, r.Timeline.Platform, r.Timeline.OtherJson),
                r.IsGroupKey, r.Group, r.Title, r.CustomRule, r.OtherJson, r.CreatedUtc)).ToArray(),
            Enum.Parse<SaveAutoTagSettingsAutoTagModelType>(a.AutoTagModelType.ToString()),
            Enum.Parse<SaveAutoTagSettingsAutoTagModelApplyTo>(a.AutoTagModelApplyTo.ToString()),
            a.ApplyToTheseAutoTags, a.Order, a.IsEnabled, a.OtherJson);

    /// <summary>
    /// Posts the request by its type name as the web app does; the response object, null for a
    /// plain OK, the body text of a streamed response.
    /// </summary>
    private async Task<object?> PostAsync(object request)
    {
        await using var scope = _container.BeginLifetimeScope();
        var controller = new UiRequestsController(scope.Resolve<RequestTypeCache>(), scope.Resolve<IMediator>(), scope.Resolve<IAuthorizationTokenAccessor>())
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() },
        };
        var body = new MemoryStream();
        controller.Response.Body = body;
        controller.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, request.GetType(), UiRequestJsonOptions.Default)));
        var result = await controller.Post(request.GetType().Name, CancellationToken.None);
        return result switch
        {
            OkResult => null,
            EmptyResult => Encoding.UTF8.GetString(body.ToArray()),
            ObjectResult objectResult => objectResult.Value,
            _ => throw new InvalidOperationException("Unexpected result " + result),
        };
    }
}
