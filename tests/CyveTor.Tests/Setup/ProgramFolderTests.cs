using System.Diagnostics;
using System.Text;
using CyveTor.Tests.Api;
using CyveTor.Tests.Storage;
using Newtonsoft.Json;
using Npgsql;
using Oblatix.CyveTor.Server.Hosting;
using Xunit;

namespace CyveTor.Tests.Setup;

/// <summary>
/// The built program (CyveTorServer) started from a program folder of its own, as a user starts it:
/// the build's folder with its files hard-linked (as a copy, without the space) and a settings.json
/// of the test.
/// </summary>
public sealed class ProgramFolderTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(AppContext.BaseDirectory, "program-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly int _port = ApiServer.FreeLoopbackPort();
    private readonly PostgreSqlTestDatabase _database = new();
    private Process? _process;
    private readonly StringBuilder _output = new();

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();
        using (var copy = Process.Start("cp", ["-al", ApiServer.ServerProgramFolder(), _dir]))
            await copy.WaitForExitAsync();
        foreach (var own in new[] { "Logs", "Data" })
            if (Directory.Exists(Path.Combine(_dir, own)))
                Directory.Delete(Path.Combine(_dir, own), true);
        File.Delete(Path.Combine(_dir, "settings.json"));
        File.WriteAllText(Path.Combine(_dir, "settings.json"), JsonConvert.SerializeObject(new
        {
            web = new { host = new { hostName = "127.0.0.1", portNumber = _port } },
            database = new { provider = "PostgreSql", connectionString = _database.ConnectionString },
            automaticVersionCheck = new { enabled = false },
        }));
    }

    public async Task DisposeAsync()
    {
        if (_process is { HasExited: false })
            _process.Kill(true);
        _process?.Dispose();
        NpgsqlConnection.ClearAllPools();
        await _database.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task SetupServesTheWizardsFrameworkScriptFromTheProgramFolder()
    {
        var setupPort = ApiServer.FreeLoopbackPort();
        Start("setup", "-port", setupPort.ToString());
        using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{setupPort}/") };

        var script = await RetryAsync(() => client.GetStringAsync("_framework/blazor.web.js"));
        Assert.Contains("Blazor", script);
        Assert.True(File.Exists(Path.Combine(_dir, "wwwroot", "_framework", "blazor.web.js")));
    }

    [Fact]
    public async Task SigtermStopsTheServerWithItsStopSteps()
    {
        Start();
        using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/") };
        await RetryAsync(async () =>
        {
            var state = await client.GetStringAsync("serverStarting/getState");
            return state.Contains(nameof(StartupServicesState.Started)) || state.Contains(((int)StartupServicesState.Started).ToString())
                ? state
                : throw new HttpRequestException(state);
        });

        using (var kill = Process.Start("kill", ["-TERM", _process!.Id.ToString()]))
            await kill.WaitForExitAsync();
        await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal(0, _process.ExitCode);
        var output = _output.ToString();
        Assert.Contains("Stopping server (", output);
        Assert.Contains(" stopped.", output);
        var log = string.Join("\n", Directory.GetFiles(Path.Combine(_dir, "Logs"), "*.log").Select(File.ReadAllText));
        Assert.Matches(@"Startup service \w+ stopped", log);
    }

    private void Start(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(_dir, "CyveTorServer"), arguments)
        {
            WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    private async Task<T> RetryAsync<T>(Func<Task<T>> request)
    {
        var until = DateTime.UtcNow.AddMinutes(2);
        while (true)
        {
            try
            {
                return await request();
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until && !_process!.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }
}
