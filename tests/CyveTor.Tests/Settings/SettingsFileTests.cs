using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Settings;

public class SettingsFileTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "cyvetor-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsFileTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void TheShippedSettingsFileGivesThePortAndTheSignInType()
    {
        Assert.True(File.Exists(Path.Combine(Paths.ApplicationDir, GlobalAppSettings.SettingsFileName)));

        var snapshot = GlobalAppSettings.Create().GetSnapshot();

        Assert.Equal(8080, snapshot.Get<int>("web.host.portNumber"));
        Assert.Equal("CyveTor", snapshot.Get<string>("web.authentication.type"));
        Assert.Equal(Path.Combine(Paths.ApplicationDir, "Data"), snapshot.DataDir());
    }

    [Fact]
    public async Task WhatTheSetupWritesToTheFileIsReadBackByTheServersSettings()
    {
        var filePath = Path.Combine(_directory, "settings.json");
        File.WriteAllText(filePath, """{ "web": { "host": { "portNumber": 8080 } }, "custom": [1, 2] }""");
        var appSettings = GlobalAppSettings.Create(filePath);
        Assert.Null(appSettings.GetSnapshot().GetDatabaseProvider());

        var fileUpdater = new SettingsFileUpdater(filePath);
        Assert.Equal("8080", fileUpdater.GetSnapshot().Get("web.host.portNumber"));
        using (var updater = await fileUpdater.GetUpdaterAsync())
        {
            updater.Update("web.host.portNumber", "9090", UpdateOptions.ThrowIfUnsafeJsonPathsUsed);
            updater.Update("database.provider", "PostgreSql");
            updater.Update("database.connectionString", "Host=127.0.0.1", UpdateOptions.UpdateEmptyOnly);
            await updater.CommitAsync();
        }

        var snapshot = appSettings.GetSnapshot();
        Assert.Equal(9090, snapshot.Get<int>("web.host.portNumber"));
        Assert.Equal("PostgreSql", snapshot.GetDatabaseProvider());
        Assert.Equal("Host=127.0.0.1", snapshot.Get<string>("database.connectionString"));
        // Keys the setup did not touch are kept.
        Assert.Equal([1, 2], snapshot.GetArray<int>("custom"));
        Assert.Empty(snapshot.GetArray<int>("missing"));
    }
}
