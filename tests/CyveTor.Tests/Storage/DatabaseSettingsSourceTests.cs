using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Storage;

public class DatabaseSettingsSourceTests : IAsyncLifetime
{
    private PostgreSqlTestDatabase? _testDatabase;

    /// <summary>The storage part under test; a subclass runs the same tests over another.</summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    private PostgreSqlTestDatabase _database => _testDatabase ??= new(Provider);

    public Task InitializeAsync() => _database.InitializeAsync();

    public Task DisposeAsync() => _database.DisposeAsync();

    [Fact]
    public async Task SettingsWrittenToTheDatabaseAreReadBackAfterARestart()
    {
        var first = await _database.StartAsync();
        var settings = first.Resolve<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("email.hostName", "mail.example.test");
            await updater.CommitAsync();
        }
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("email.port", 2525);
            await updater.CommitAsync();
        }

        var restarted = (await _database.StartAsync()).Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope();
        Assert.Equal("mail.example.test", restarted.Get<string>("email.hostName"));
        Assert.Equal(2525, restarted.Get<int>("email.port"));
        Assert.Equal(Provider, restarted.Get<string>("database.provider"));
    }
}
