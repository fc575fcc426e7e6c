using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using ServiceStandIns;
using Xunit;
using CyveTor.Tests.Api;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The whole server with server plugins, their outside services' addresses pointed at the stand-in
/// program, which runs in-process on the data the test gives it.
/// </summary>
public abstract class PluginServer : ApiServer
{
    private readonly string _dataFile = Path.GetTempFileName();
    private WebApplication _standIn = null!;

    /// <summary>The stand-in program's address; a service's routes are under its prefix.</summary>
    protected string StandInUrl { get; private set; } = "";

    /// <summary>The stand-in's answers so far ("GET /webcat/categories 304"), in order.</summary>
    public ConcurrentQueue<string> StandInAnswers { get; } = new();

    /// <summary>The stand-in's data file: one section a service prefix.</summary>
    protected abstract string StandInData { get; }

    public override async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(_dataFile, StandInData);
        _standIn = StandInProgram.Build(["--urls", "http://127.0.0.1:0", "--data", _dataFile, "--Logging:LogLevel:Default", "Warning"]);
        _standIn.Use(async (context, next) =>
        {
            await next(context);
            StandInAnswers.Enqueue($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
        });
        await _standIn.StartAsync();
        StandInUrl = _standIn.Urls.First();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await _standIn.DisposeAsync();
        File.Delete(_dataFile);
    }

    /// <summary>
    /// A sign-in as the browser goes through it: to the plugin action's authorize address, which the
    /// stand-in redirects to the server's callback; the callback's answer is the page to go on to.
    /// </summary>
    public async Task<string> SignInAsync(JToken action)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        browser.DefaultRequestHeaders.Authorization = Client.DefaultRequestHeaders.Authorization;
        var toCallback = await browser.GetAsync((string)action["url"]!);
        Assert.Equal(HttpStatusCode.Redirect, toCallback.StatusCode);
        var callback = await browser.GetAsync(toCallback.Headers.Location);
        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        return callback.Headers.Location!.OriginalString;
    }

    /// <summary>
    /// A client of the stand-in signed in as its user, to read back what the server wrote there: a code
    /// from the service's authorize address, the code's access token from its token address, sent as bearer.
    /// </summary>
    public static async Task<HttpClient> StandInClientAsync(string authorizeUrl, string tokenUrl)
    {
        var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var code = HttpUtility.ParseQueryString((await browser.GetAsync($"{authorizeUrl}?redirect_uri=http://localhost/&state=s")).Headers.Location!.Query)["code"];
        var tokens = JsonNode.Parse(await (await browser.PostAsync(tokenUrl, JsonContent.Create(new { code }))).Content.ReadAsStringAsync())!;
        browser.DefaultRequestHeaders.Authorization = new("Bearer", (string)tokens["access_token"]!);
        return browser;
    }

    /// <summary>Waits (up to 20 s) until the tag combinations that /api offers are the expected ones.</summary>
    public async Task TagCombinationsAsync(params string[] expected)
    {
        string?[] actual = [];
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(200))
        {
            var list = await ReadAsync(await SendAsync(HttpMethod.Get, "api/availabletagcombinationlist"));
            actual = list["tagCombinations"]!.Select(c => (string?)c["tags"]).ToArray();
            if (actual.Order().SequenceEqual(expected.Order()))
                return;
        }
        Assert.Equal(expected.Order(), actual.Order());
    }
}
