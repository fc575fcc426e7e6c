using Autofac;
using CyveTor.Tests.Users;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Users;
using Xunit;

namespace CyveTor.Tests.Settings;

/// <summary>
/// The settings migrations of a server start: a fresh database gets the default client
/// settings, and the tag key shortcuts of the legacy user settings move into each user's settings
/// scope, once.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class SettingsMigrationStartupTests : IAsyncLifetime
{
    private readonly UsersTestDatabase _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task AFreshDatabaseGetsTheDefaultClientSettingsForEveryone()
    {
        await _db.Container.Resolve<MigrateDefaultSettingsStartupService>().StartAsync(CancellationToken.None);

        var clientSettings = _db.Container.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().GetClientSettings();
        var everyone = Assert.Single(clientSettings.Profiles);
        Assert.True(everyone.Enabled);
        Assert.Null(everyone.UserIds);
        Assert.Equal("server", clientSettings.DeserializeProfile(everyone.Id).Server.Timelines.Single(t => t.SchemaName == "CyveTor/Tags").Home);
    }

#pragma warning disable CS0612
    [Fact]
    public async Task LegacyTagKeyShortcutsMoveIntoTheUsersScopeOnce()
    {
        var userSettingsDatabase = _db.Container.Resolve<MigrateLegacyUserSettingsDatabase>();
        ((IDocumentDatabase)userSettingsDatabase).Configure();
        await _db.Container.Resolve<DocumentDatabase>().CreateAsync(new UserSettings
        {
            OwnerId = 7,
            TagKeyShortcuts = [new TagKeyShortcut { Key = 'p', TagCombination = "Project A" }],
        });

        var migration = _db.Container.Resolve<MigrateUserSettingsToGlobalAppSettingsService>();
        await migration.StartAsync(CancellationToken.None);

        var appSettings = _db.Container.Resolve<GlobalAppSettings>();
        var shortcuts = appSettings.GetSnapshot([new SettingsScope("User", "7")]).GetTaggingKeyShortcuts();
        Assert.Equal([new TagShortcut('p', "Project A")], shortcuts);
        Assert.NotNull((await userSettingsDatabase.GetSettingsForAllUsers(CancellationToken.None)).Single().MigratedUtc);

        // A shortcut changed since is not overwritten by a second start.
        using (var updater = await appSettings.GetUpdaterAsync([new SettingsScope("User", "7")], null, CancellationToken.None))
        {
            updater.SetTaggingKeyShortcuts([new TagShortcut('p', "Project B")]);
            await updater.CommitAsync(CancellationToken.None);
        }
        await migration.StartAsync(CancellationToken.None);
        Assert.Equal("Project B", appSettings.GetSnapshot([new SettingsScope("User", "7")]).GetTaggingKeyShortcuts().Single().TagCombination);
    }
#pragma warning restore CS0612
}
