using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using CyveTor.Tests.Storage;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;
using Server.Shell;
using Xunit;

namespace CyveTor.Tests.Host;

/// <summary>
/// Starts the server as the program does (WebHostController, the whole container, the startup
/// services) on a free loopback port, over an empty PostgreSQL database of its own.
/// </summary>
public sealed class WebHostStartTests : IAsyncLifetime
{
    private readonly PostgreSqlTestDatabase _database = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvetor-host-").FullName;
    private readonly int _port = FreeLoopbackPort();
    private readonly GlobalAppSettings _appSettings = new();
    private readonly FileLoggerWriter _logWriter;
    private readonly WebHostController _controller;
    private readonly HttpClient _client;

    public WebHostStartTests()
    {
        _appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.FromObject(new Dictionary<string, object>
        {
            ["web"] = new Dictionary<string, object> { ["host"] = new Dictionary<string, object> { ["hostName"] = "127.0.0.1", ["portNumber"] = _port } },
            ["paths"] = new Dictionary<string, object> { ["dataDir"] = Path.Combine(_dir, "Data"), ["logsDir"] = Path.Combine(_dir, "Logs") },
            ["automaticVersionCheck"] = new Dictionary<string, object> { ["enabled"] = false },
            ["database"] = new Dictionary<string, object> { ["provider"] = "PostgreSql", ["connectionString"] = _database.ConnectionString },
        })));
        _logWriter = new FileLoggerWriter(Path.Combine(_dir, "Logs", "test.log"), 1, writeToConsole: false);
        _controller = new WebHostController(_appSettings, _logWriter, () => TimeSpan.Zero) { StartupArguments = new ServerStartupArguments([]) };
        _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };
    }

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        // The storage part, as the plugin loading of the program gives it.
        PostgreSqlTestDatabase.LoadStoragePlugin();
    }

    [Fact]
    public async Task TheServerAnswersTheApiAndTheUiRequestsOnItsPort()
    {
        Assert.NotNull(_controller.Initialize<Startup>(_controller.StartupArguments, [], start: true));
        await WaitUntilStartedAsync();

        // Every startup service started, in the order of the registry, and none failed.
        using var logReader = new StreamReader(new FileStream(_logWriter.CurrentFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var log = await logReader.ReadToEndAsync();
        var started = System.Text.RegularExpressions.Regex.Matches(log, @"Startup service \d+/\d+ (\w+) starting").Select(m => m.Groups[1].Value);
        Assert.Equal(new StartupServiceRegistry().AddServerServices().ServiceTypes.Select(t => t.Name), started);
        Assert.DoesNotContain(" failed after ", log);

        // The API home needs a signed-in client: its bearer challenge answers.
        var api = await _client.SendAsync(Get("api", "application/vnd.cyvetor.v3+json"));
        Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
        // Also when the client accepts two of the types the server writes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(Get("api", "application/vnd.cyvetor.v3+json, application/json"))).StatusCode);
        // A version the server does not speak is not acceptable.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await _client.SendAsync(Get("api", "application/vnd.cyvetor.v9+json"))).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await PostUiRequestAsync("GetFavoriteLinksRequest")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostUiRequestAsync("NoSuchRequest")).StatusCode);
    }

    [Fact]
    public async Task InTestModeTheTestUserHeaderSignsTheRequestIn()
    {
        // The administrator, as the settings add it at the start.
        _appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.FromObject(new Dictionary<string, object>
        {
            ["admin"] = new Dictionary<string, object> { ["username"] = "admin@example.com", ["password"] = "Secret-Pass1" },
        })));
        Assert.NotNull(_controller.Initialize<Startup>(new ServerStartupArguments(["testmode"]), [], start: true));
        await WaitUntilStartedAsync();

        // The header passes the UI requests' own check and [Authorize] controllers alike.
        Assert.Equal(HttpStatusCode.OK, (await PostUiRequestAsync("GetFavoriteLinksRequest", "admin@example.com")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(Get("ui-api/users", "application/json", "admin@example.com"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(Get("ui-api/users", "application/json"))).StatusCode);
        // An unknown CyveTor user is not found; a new user of another type is made, archived (one active user unlicensed).
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(Get("ui-api/users", "application/json", "bob@example.com"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(Get("ui-api/users", "application/json", "Test:bob:bob@example.com"))).StatusCode);
    }

    private async Task WaitUntilStartedAsync()
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        while (DateTime.UtcNow < until)
        {
            // Until the storage part is configured, the request pipeline can't build its user services (500).
            using var response = await _client.GetAsync("serverStarting/getState");
            var state = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
            if (state.Contains(nameof(StartupServicesState.Started)) || state.Contains(((int)StartupServicesState.Started).ToString()))
                return;
            await Task.Delay(100);
        }

        throw new TimeoutException("The startup services did not finish.");
    }

    private Task<HttpResponseMessage> PostUiRequestAsync(string name, string? testUser = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + name)
        {
            Content = new StringContent("{\"type\":0}", new MediaTypeHeaderValue("application/json")),
        };
        request.Headers.Accept.ParseAdd("application/json");
        if (testUser != null) request.Headers.Add("Test-User", testUser);
        return _client.SendAsync(request);
    }

    private static HttpRequestMessage Get(string path, string accept, string? testUser = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Accept.ParseAdd(accept);
        if (testUser != null) request.Headers.Add("Test-User", testUser);
        return request;
    }

    private static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        _controller.Stop("test done");
        _logWriter.Dispose();
        await _database.DisposeAsync();
        try
        {
            Directory.Delete(_dir, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
