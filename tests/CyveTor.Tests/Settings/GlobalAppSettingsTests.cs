using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Settings;

public class GlobalAppSettingsTests
{
    private static GlobalAppSettings CreateWithDatabase(out MemorySettingsSource database)
    {
        var appSettings = new GlobalAppSettings();
        database = new MemorySettingsSource();
        appSettings.SetSourceUpdater(database);
        return appSettings;
    }

    [Fact]
    public async Task ACommittedValueIsReadByANewSnapshotAndAnUncommittedOneIsDropped()
    {
        var appSettings = CreateWithDatabase(out _);

        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("web.serverUrl", "http://cyvetor.local");
            Assert.Equal("http://cyvetor.local", updater.Get<string>("web.serverUrl"));
            Assert.Null(appSettings.GetSnapshot().Get<string>("web.serverUrl"));
            await updater.CommitAsync();
        }

        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("web.serverUrl", "http://other");
        }

        Assert.Equal("http://cyvetor.local", appSettings.GetSnapshot().Get<string>("web.serverUrl"));
    }

    [Fact]
    public async Task AUserScopeOverridesTheGlobalSettingsForThatUserOnly()
    {
        var appSettings = CreateWithDatabase(out _);
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("display.dateFormat", "yyyy-MM-dd");
            await updater.CommitAsync();
        }

        using (var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(7)))
        {
            updater.Update("display.dateFormat", "dd.MM.yyyy");
            await updater.CommitAsync();
        }

        Assert.Equal("dd.MM.yyyy", appSettings.GetSnapshot(SettingsScopes.User(7)).Get<string>("display.dateFormat"));
        Assert.Equal("yyyy-MM-dd", appSettings.GetSnapshot(SettingsScopes.User(8)).Get<string>("display.dateFormat"));
        Assert.Equal("yyyy-MM-dd", appSettings.GetSnapshot().Get<string>("display.dateFormat"));

        // Deleting every root key of the user's scope (as a user's removal does) shows the global value again.
        using (var updater = await appSettings.GetUpdaterAsync([new SettingsScope("User", "7")]))
        {
            foreach (var rootKey in updater.GetAllRootKeys())
                updater.Delete(rootKey);
            await updater.CommitAsync();
        }

        Assert.Equal("yyyy-MM-dd", appSettings.GetSnapshot(SettingsScopes.User(7)).Get<string>("display.dateFormat"));
    }

    [Fact]
    public async Task WithoutScopesTheCurrentRequestsScopesAreUsedUnlessTheGlobalSnapshotIsAskedFor()
    {
        var appSettings = CreateWithDatabase(out _);
        var accessor = new ScopesAccessor();
        appSettings.ScopesAccessor = accessor;
        using (var updater = await appSettings.GetUpdaterAsync(SettingsScopes.User(3)))
        {
            updater.Update("navigationMenu.state", "collapsed");
            await updater.CommitAsync();
        }

        accessor.Scopes = SettingsScopes.User(3);

        Assert.Equal("collapsed", appSettings.GetSnapshot().Get<string>("navigationMenu.state"));
        Assert.Equal("collapsed", appSettings.GetSnapshot(null, false).Get<string>("navigationMenu.state"));
        Assert.Null(appSettings.GetSnapshotForGlobalScope().Get<string>("navigationMenu.state"));
    }

    [Fact]
    public async Task SourcesLayerDefaultsThenReadOnlySourcesInOrderThenTheDatabase()
    {
        var appSettings = new GlobalAppSettings();
        Assert.Equal(8080, appSettings.GetSnapshot().Get<int>("web.host.portNumber"));

        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("web.host.portNumber", 9000).Update("web.authentication.type", "Windows")));
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("web.host.portNumber", 9100)));
        Assert.Equal(9100, appSettings.GetSnapshot().Get<int>("web.host.portNumber"));
        Assert.Equal("Windows", appSettings.GetSnapshot().Get<string>("web.authentication.type"));

        // Nothing is writable before the database source is set.
        Assert.False(appSettings.GetSnapshot().CanUpdate("web.serverUrl"));
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("web.authentication.type", "CyveTor");
            await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CommitAsync());
        }

        var database = new MemorySettingsSource();
        appSettings.SetSourceUpdater(database);
        Assert.True(appSettings.GetSnapshot().CanUpdate("web.serverUrl"));
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("web.authentication.type", "CyveTor");
            await updater.CommitAsync();
        }

        Assert.Equal("CyveTor", appSettings.GetSnapshot().Get<string>("web.authentication.type"));
        Assert.Equal(9100, appSettings.GetSnapshot().Get<int>("web.host.portNumber"));
        // Only the written key is stored in the database, not the layers below it.
        Assert.Equal(["web"], database.GetSettings(SettingsScope.Global).GetRootKeys());
        Assert.Null(database.GetSettings(SettingsScope.Global).Get("web.host.portNumber"));
    }

    [Fact]
    public async Task ACommitReplaysItsChangesOnTheLatestStoredSettingsAndTellsTheSubscribers()
    {
        var appSettings = CreateWithDatabase(out _);
        var told = new List<string?>();
        using var subscription = appSettings.Subscribe(s => told.Add(s.Get<string>("email.hostName")));

        using var first = await appSettings.GetUpdaterForGlobalScopeAsync();
        using var second = await appSettings.GetUpdaterForGlobalScopeAsync();
        first.Update("email.hostName", "smtp.local");
        second.Update("email.port", 2525);
        await first.CommitAsync();
        await second.CommitAsync();

        var snapshot = appSettings.GetSnapshot();
        Assert.Equal("smtp.local", snapshot.Get<string>("email.hostName"));
        Assert.Equal(2525, snapshot.Get<int?>("email.port"));
        Assert.Equal(["smtp.local", "smtp.local"], told);
    }

    [Fact]
    public async Task UpdateOptionsMergeAndUpdateEmptyOnlyAndUnsafePaths()
    {
        var appSettings = CreateWithDatabase(out _);
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("allowedTags.source", new { type = "list", name = "a" });
            updater.Update("allowedTags.source", new { name = "b" }, UpdateOptions.Merge);
            updater.Update("database.connectionString", "Host=one", UpdateOptions.UpdateEmptyOnly);
            updater.Update("database.connectionString", "Host=two", UpdateOptions.UpdateEmptyOnly);
            Assert.Throws<ArgumentException>(() => updater.Update("web.host.port\"Number", 1, UpdateOptions.ThrowIfUnsafeJsonPathsUsed));
            await updater.CommitAsync();
        }

        var snapshot = appSettings.GetSnapshot();
        Assert.Equal("list", snapshot.Get<string>("allowedTags.source.type"));
        Assert.Equal("b", snapshot.Get<string>("allowedTags.source.name"));
        Assert.Equal("Host=one", snapshot.Get<string>("database.connectionString"));
    }

    private sealed class ScopesAccessor : ISettingsScopesAccessor
    {
        public SettingsScope[]? Scopes { get; set; }
    }
}
