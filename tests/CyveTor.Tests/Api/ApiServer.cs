using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;
using Server.Shell;
using CyveTor.Tests.Storage;
using Xunit;

namespace CyveTor.Tests.Api;

/// <summary>
/// The whole server as the program starts it (addadmin, a PostgreSQL database of its own, the
/// storage plugin in its Plugins folder) on a free loopback port, and a desktop client signed in
/// through /api/token as the administrator.
/// </summary>
public class ApiServer : IAsyncLifetime
{
    /// <summary>The tests that start a whole server with a database run alone, after the others (the server has process-wide state).</summary>
    public const string Collection = "Whole server";

    public const string AdminName = "admin@example.com";
    public const string AdminPassword = "Admin-Pass-1";
    public const string V3 = "application/vnd.cyvetor.v3+json";
    public const string V2 = "application/vnd.cyvetor.v2+json";

    private readonly string _databaseName = "cyvetor_api_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _dir = Directory.CreateTempSubdirectory("cyvetor-api-").FullName;
    private readonly int _port = FreeLoopbackPort();
    private FileLoggerWriter _logWriter = null!;
    private WebHostController _controller = null!;

    public HttpClient Client { get; private set; } = null!;

    /// <summary>The server's settings, for what a test stores as another part of the program would.</summary>
    public GlobalAppSettings AppSettings { get; private set; } = null!;

    public string DataDir => Path.Combine(_dir, "Data");

    /// <summary>
    /// The storage part of the server. With SQLite the settings name no database at all: the
    /// program's default, whose files lie in the data folder.
    /// </summary>
    protected virtual string Provider => PostgreSqlTestDatabase.PostgreSql;

    /// <summary>Server plugins that this server loads: their folders under Plugins, as the build lays them out beside the server.</summary>
    protected virtual string[] ServerPlugins => [];

    /// <summary>Settings added to the test's own (e.g. the outside services' addresses of a plugin).</summary>
    protected virtual Dictionary<string, object> MoreSettings => [];

    public virtual async Task InitializeAsync()
    {
        var settings = new Dictionary<string, object>(MoreSettings)
        {
            ["web"] = new Dictionary<string, object> { ["host"] = new Dictionary<string, object> { ["hostName"] = "127.0.0.1", ["portNumber"] = _port } },
            ["paths"] = new Dictionary<string, object> { ["dataDir"] = DataDir, ["logsDir"] = Path.Combine(_dir, "Logs") },
            ["automaticVersionCheck"] = new Dictionary<string, object> { ["enabled"] = false },
        };
        if (Provider == PostgreSqlTestDatabase.Sqlite)
            InstallServerPlugin("Storage.Sqlite");
        else
        {
            await using (var connection = await OpenAdminConnectionAsync())
                await new NpgsqlCommand($"create database {_databaseName}", connection).ExecuteNonQueryAsync();
            InstallStoragePlugin();
            settings["database"] = new Dictionary<string, object>
            {
                ["provider"] = "PostgreSql",
                ["connectionString"] = new NpgsqlConnectionStringBuilder(PostgreSqlTestDatabase.ServerConnectionString) { Database = _databaseName }.ConnectionString,
            };
        }
        foreach (var folder in ServerPlugins)
            InstallServerPlugin(folder);

        var appSettings = AppSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.FromObject(settings)));
        _logWriter = new FileLoggerWriter(Path.Combine(_dir, "Logs", "test.log"), 1, writeToConsole: false);
        _controller = new WebHostController(appSettings, _logWriter, () => TimeSpan.Zero)
        {
            StartupArguments = new ServerStartupArguments(["addadmin", "-u", AdminName, "-p", AdminPassword]),
        };
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };

        Assert.NotNull(_controller.Initialize<Startup>(_controller.StartupArguments, [], start: true));
        await WaitUntilStartedAsync();

        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await SignInAsync(AdminName, AdminPassword));
    }

    /// <summary>A bearer token from /api/token for the user.</summary>
    public async Task<string?> SignInAsync(string username, string password)
    {
        // The token endpoint answers API requests, which name the API's media type.
        var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "api/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = username, ["password"] = password,
            }),
        };
        tokenRequest.Headers.Accept.ParseAdd(V3);
        var token = await Client.SendAsync(tokenRequest);
        Assert.Equal(HttpStatusCode.OK, token.StatusCode);
        var body = JObject.Parse(await token.Content.ReadAsStringAsync());
        return (string?)body["token"] ?? (string?)body["access_token"];
    }

    /// <summary>
    /// The trial for more than one active user (the licensing key of the global client settings) and,
    /// when given, the server's address for the links in mails, as the setup wizard stores them.
    /// </summary>
    public async Task StoreTrialAsync(string? serverUrl)
    {
        using var updater = await AppSettings.GetUpdaterForGlobalScopeAsync();
        if (serverUrl != null)
            updater.SetServerUrl(serverUrl);
        var clientSettings = updater.GetClientSettings();
        updater.SetClientSettings(clientSettings with { Global = new DynamicSettings(clientSettings.Global).Update("licensing", new { license = "trial" }).Serialize() });
        await updater.CommitAsync();
    }

    /// <summary>A user that the administrator creates and who sets his password with his activation link: the created user and his bearer token.</summary>
    public async Task<(JToken User, string Token)> AddUserAsync(string username, string name, string password)
    {
        var user = await ReadAsync(await Client.PostAsync($"ui-api/users/create?username={username}&name={name}&roleId=4", null));
        await ReadAsync(await Client.PostAsync("ui-api/account/setPassword/" + ((string)user["activationLink"]!).Split('/').Last(),
            new StringContent(JsonConvert.SerializeObject(new { password, confirmPassword = password }), Encoding.UTF8, "application/json")));
        return (user, (await SignInAsync(username, password))!);
    }

    /// <summary>A ui-api request as the web app sends it, and its answer's JSON.</summary>
    public async Task<JToken> UiAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK, string? token = null) =>
        await ReadAsync(await SendAsync(method, path, body, accept: "application/json", token: token), expected);

    /// <summary>A request as a desktop client of the version sends it, with its environment headers.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string accept = V3,
        string environmentId = "env-1", string? ifNoneMatch = null, string? token = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.ParseAdd(accept);
        request.Headers.Add("CyveTor-Env-EnvironmentId", environmentId);
        request.Headers.Add("CyveTor-Env-DeviceName", "Laptop");
        if (ifNoneMatch != null)
            request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        if (body != null)
            request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, accept);
        return Client.SendAsync(request);
    }

    /// <summary>The answer's JSON; fails with the answer's text unless the status is the expected one.</summary>
    public static async Task<JToken> ReadAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? JValue.CreateNull() : JToken.Parse(text);
    }

    private async Task WaitUntilStartedAsync()
    {
        var until = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < until)
        {
            try
            {
                var state = await Client.GetStringAsync("serverStarting/getState");
                if (state.Contains(nameof(StartupServicesState.Started)) || state.Contains(((int)StartupServicesState.Started).ToString()))
                    return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(100);
        }

        throw new TimeoutException("The startup services did not finish: " + File.ReadAllText(Path.Combine(_dir, "Logs", "test.log")));
    }

    /// <summary>The storage plugin laid out in the Plugins folder beside the program, as the build lays it out beside the server.</summary>
    private static void InstallStoragePlugin()
    {
        var bin = AppContext.BaseDirectory;
        var pluginDir = Path.Combine(bin, "Plugins", "Storage.PostgreSql");
        Directory.CreateDirectory(pluginDir);
        var project = bin;
        while (!File.Exists(Path.Combine(project, "Shared.Storage.PostgreSql", "plugin.json")))
            project = Path.GetDirectoryName(project) ?? throw new InvalidOperationException("Shared.Storage.PostgreSql not found above " + bin);
        File.Copy(Path.Combine(project, "Shared.Storage.PostgreSql", "plugin.json"), Path.Combine(pluginDir, "plugin.json"), true);
        File.Copy(Path.Combine(bin, "Shared.Storage.PostgreSql.dll"), Path.Combine(pluginDir, "Shared.Storage.PostgreSql.dll"), true);
    }

    /// <summary>A plugin's folder as the build left it beside the server.</summary>
    private static void InstallServerPlugin(string folder)
    {
        var bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var source = Path.Combine(ServerProgramFolder(), "Plugins", folder);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(bin, "Plugins", folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>The server program's folder as the build left it (same configuration as the tests).</summary>
    internal static string ServerProgramFolder()
    {
        var bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        return Path.Combine(ProjectRoot(bin), "Oblatix.CyveTor.Server", "bin", Path.GetFileName(Path.GetDirectoryName(bin))!, Path.GetFileName(bin));
    }

    private static string ProjectRoot(string bin)
    {
        var project = bin;
        while (!File.Exists(Path.Combine(project, "CyveTor.sln")))
            project = Path.GetDirectoryName(project) ?? throw new InvalidOperationException("CyveTor.sln not found above " + bin);
        return project;
    }

    internal static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task<NpgsqlConnection> OpenAdminConnectionAsync()
    {
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(PostgreSqlTestDatabase.ServerConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    public virtual async Task DisposeAsync()
    {
        Client.Dispose();
        _controller.Stop("test done");
        _logWriter.Dispose();
        NpgsqlConnection.ClearAllPools();
        // The other tests start their servers without a storage plugin.
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Plugins"), recursive: true);
        if (Provider == PostgreSqlTestDatabase.PostgreSql)
        {
            await using var connection = await OpenAdminConnectionAsync();
            await new NpgsqlCommand($"drop database if exists {_databaseName} with (force)", connection).ExecuteNonQueryAsync();
        }
        try
        {
            Directory.Delete(_dir, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

[CollectionDefinition(ApiServer.Collection, DisableParallelization = true)]
public sealed class WholeServerCollection;
