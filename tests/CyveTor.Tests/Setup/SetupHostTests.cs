using System.Net;
using System.Net.Sockets;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace CyveTor.Tests.Setup;

/// <summary>
/// The setup command: the wizard's web host on the -port number, as Program starts it.
/// </summary>
public class SetupHostTests
{
    [Fact]
    public async Task SetupServesTheWizardOnItsPortUntilItIsStopped()
    {
        var dir = Directory.CreateTempSubdirectory("cyvetor-setup-").FullName;
        var port = FreeLoopbackPort();
        var logWriter = new FileLoggerWriter(Path.Combine(dir, "setup.log"), 1, writeToConsole: false);
        var startupArguments = new ServerStartupArguments(["setup", "-port", port.ToString()]);
        Assert.True(startupArguments.Setup);

        await using var app = SetupHost.Build(new GlobalAppSettings(), startupArguments, logWriter);
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        // The first page: the wizard's Blazor Server app, which the browser's circuit renders
        // (the page requires the Admin role, which a local request has).
        var response = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("<title>CyveTor Server setup</title>", html);
        Assert.Contains("\"type\":\"server\"", html);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("_framework/blazor.web.js")).StatusCode);

        // With no database configured, the wizard's layout leads to the choice of database first.
        using (var scope = app.Services.CreateScope())
        {
            var connectionHandler = scope.ServiceProvider.GetRequiredService<DatabaseConnectionHandler>();
            Assert.Equal(Oblatix.CyveTor.Server.Setup.Urls.DatabaseProviders(""), await connectionHandler.ConnectOrGetNavigationUrlAsync());
        }

        // What the /exit page does once shown: stop the application, which ends the host.
        app.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await app.WaitForShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetAsync("/"));
    }

    [Fact]
    public async Task TheSqliteChoiceWritesTheProviderInitialisesTheDatabaseAndLeadsOn()
    {
        var dir = Directory.CreateTempSubdirectory("cyvetor-setup-").FullName;
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("paths.dataDir", Path.Combine(dir, "Data"))));
        CyveTor.Tests.Storage.PostgreSqlTestDatabase.LoadStoragePlugin();
        // The wizard writes the settings file beside the program, which is given back afterwards.
        var settingsFile = new SettingsFileUpdater().FilePath;
        var settingsText = File.Exists(settingsFile) ? await File.ReadAllTextAsync(settingsFile) : null;
        try
        {
            using var logWriter = new FileLoggerWriter(Path.Combine(dir, "setup.log"), 1, writeToConsole: false);
            await using var app = SetupHost.Build(appSettings, new ServerStartupArguments(["setup"]), logWriter);
            var connectionHandler = app.Services.GetRequiredService<DatabaseConnectionHandler>();

            Assert.Equal(Oblatix.CyveTor.Server.Setup.Urls.Index(),
                await connectionHandler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync("SQLite", createNewDatabase: true));
            Assert.Equal("SQLite", new SettingsFileUpdater().GetSnapshot().Get<string>("database.provider"));
            Assert.True(File.Exists(Path.Combine(dir, "Data", "Core.db")));
            Assert.True(app.Services.GetRequiredService<ISetupDatabaseServiceProvider>().IsInitialized);
        }
        finally
        {
            if (settingsText == null)
                File.Delete(settingsFile);
            else
                await File.WriteAllTextAsync(settingsFile, settingsText);
        }
    }

    private static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
