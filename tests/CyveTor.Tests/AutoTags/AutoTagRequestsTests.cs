using System.Text;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using CyveTor.Tests.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;
using Shared.Storage.PostgreSql.Timelines;
using Shared.Storage.PostgreSql.Timelines.ChangeLogs;
using Xunit;

namespace CyveTor.Tests.AutoTags;

/// <summary>
/// The day view's auto tag requests (U4) posted to ui-api/requests as the web app posts them, over
/// PostgreSQL, with the server's modules and handlers registered as the server registers them.
/// </summary>
public sealed class AutoTagRequestsTests : IAsyncLifetime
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
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
            new PostgreSqlTimelineDatabaseServiceProvider().RegisterServices(builder);
            new PostgreSqlChangeLogIndexDatabaseServiceProvider().RegisterServices(builder);
        });
        // No translations come with the server's sources: an empty English one, so texts fall back
        // to their English defaults.
        Directory.CreateDirectory(_translationsDir);
        await File.WriteAllTextAsync(Path.Combine(_translationsDir, "en.json"), "{}");
        _container.Resolve<GlobalAppSettings>().AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("translations.path", _translationsDir)));
        foreach (var store in new IDocumentDatabase[] { (IDocumentDatabase)_container.Resolve<IUserDatabase>(), _container.Resolve<TeamDatabase>(), _container.Resolve<ServerRoleDatabase>() })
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
        var user = await _container.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("CyveTor", "ann@example.com", "ann@example.com", "Ann", null, null, null, null, null, 1));
        await _container.Resolve<ServerRoleDatabase>().AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), default, user.UserId);
        var userContext = await _container.Resolve<UserContextFactory>().CreateAsync(user);
        using var signIn = _container.Resolve<IUserContextScopeFactory>().Create(userContext);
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

    private static SaveAutoTagSettingsAutoTagModel ToSaveModel(GetAutoTagSettingsAutoTagModel a) =>
        new(a.Id, a.Name, a.Notes, a.IsBillable, "#" + a.Color,
            a.Rules.Select(r => new SaveAutoTagSettingsAutoTagRuleModel(r.Id,
                new SaveAutoTagSettingsAutoTagRuleTimelineModel(r.Timeline.SchemaName, r.Timeline.TimelineKey, r.Timeline.IsTimelineKeyGlobal, r.Timeline.Platform, r.Timeline.OtherJson),
                r.IsGroupKey, r.Group, r.Title, r.CustomRule, r.OtherJson, r.CreatedUtc)).ToArray(),
            Enum.Parse<SaveAutoTagSettingsAutoTagModelType>(a.AutoTagModelType.ToString()),
            Enum.Parse<SaveAutoTagSettingsAutoTagModelApplyTo>(a.AutoTagModelApplyTo.ToString()),
            a.ApplyToTheseAutoTags, a.Order, a.IsEnabled, a.OtherJson);

    /// <summary>Posts the request by its type name as the web app does; the response object, or null for a plain OK.</summary>
    private async Task<object?> PostAsync(object request)
    {
        await using var scope = _container.BeginLifetimeScope();
        var controller = new UiRequestsController(scope.Resolve<RequestTypeCache>(), scope.Resolve<IMediator>(), scope.Resolve<IAuthorizationTokenAccessor>())
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() },
        };
        controller.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, request.GetType(), UiRequestJsonOptions.Default)));
        var result = await controller.Post(request.GetType().Name, CancellationToken.None);
        return result switch
        {
            OkResult => null,
            ObjectResult objectResult => objectResult.Value,
            _ => throw new InvalidOperationException("Unexpected result " + result),
        };
    }
}
