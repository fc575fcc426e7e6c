using System.Text.Json.Nodes;
using CyveTor.Tests.Api;
using Newtonsoft.Json;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The Harvest plugin (G21-G23) from the server's start against the Harvest stand-in: the administrator
/// configures and connects, saves the settings, a user connects; project tasks become tag combinations,
/// tagged time goes to Harvest's time entries once, an edited activity updates its entry, with a report; a
/// changed client id is stored by the edit configuration.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class HarvestPluginTests : IClassFixture<HarvestPluginTests.Server>
{
    private readonly Server _server;

    public HarvestPluginTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        public string HarvestUrl => StandInUrl + "/harvest";

        protected override string[] ServerPlugins => ["Server.Harvest"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["harvest"] = new Dictionary<string, object> { ["authUrl"] = HarvestUrl, ["apiUrl"] = HarvestUrl },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            harvest = new
            {
                account_id = "4711",
                users = new[] { new { id = 31, email = "ann@example.com", name = "Ann" } },
                projects = new object[]
                {
                    new { id = 100, name = "Web shop", code = "WS", users = new[] { 31 }, tasks = new[] { new { id = 5, name = "Design", billable = true }, new { id = 6, name = "Testing", billable = false } } },
                    new { id = 200, name = "Intranet", code = "IN", users = Array.Empty<int>(), tasks = new[] { new { id = 5, name = "Design", billable = true } } },
                },
                time_entries = Array.Empty<object>(),
            },
        });
    }

    [Fact]
    public async Task ProjectTasksBecomeTagsAndTaggedTimeIsCopiedToTimeEntriesOnceAndKeptUpToDate()
    {
        var connect = await _server.UiAsync(HttpMethod.Post, "ui-api/harvest/configure", new { clientId = "client", clientSecret = "secret" });
        Assert.EndsWith("/harvest/settings", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!)));
        await _server.UiAsync(HttpMethod.Post, "ui-api/harvest/settings", new
        {
            startingTags = "Harvest", showCompleted = false, assigned = true, syncToHarvest = true, groupTimeEntriesByDay = true,
        });
        Assert.EndsWith("my-connections", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/getoauthuri")));

        // Only the tasks of the projects the user is assigned to.
        await _server.TagCombinationsAsync("Harvest, Web shop, Design #100;5", "Harvest, Web shop, Testing #100;6");

        var start = new DateTimeOffset(DateTime.Today.AddHours(9));
        await SaveTagAsync(start, 1.5);
        await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/sync");
        await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/sync");
        var entry = Assert.Single(await TimeEntriesAsync());
        Assert.Equal((100L, 5L, 1.5), ((long)entry["project"]!["id"]!, (long)entry["task"]!["id"]!, (double)entry["hours"]!));

        // The activity made longer: the next sync updates the same entry.
        await SaveTagAsync(start.AddHours(1.5), 0.5);
        await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/sync");
        var updated = Assert.Single(await TimeEntriesAsync());
        Assert.Equal(((long)entry["id"]!, 2.0), ((long)updated["id"]!, (double)updated["hours"]!));

        var reports = (await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/reports"))["reports"]!.ToArray();
        Assert.Equal(2, reports.Length);
        Assert.All(reports, r => Assert.Equal((1, 0), ((int)r["numberOfItems"]!, (int)r["numberOfErrors"]!)));

        // A changed client id is saved by the edit it leads to: the next admin sign-in sends it.
        var edit = await _server.UiAsync(HttpMethod.Post, "ui-api/harvest/configure", new { clientId = "client2", clientSecret = "secret" });
        await _server.UiAsync(HttpMethod.Post, (string)edit["url"]!, new { clientId = "client2", clientSecret = "secret" });
        Assert.Contains("client_id=client2&", (string?)(await _server.UiAsync(HttpMethod.Get, "ui-api/harvest/adminConnect"))["url"]);
    }

    private Task SaveTagAsync(DateTimeOffset start, double hours) =>
        _server.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = "Harvest, Web shop, Design #100;5", isBillable = true, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(hours).ToUnixTimeMilliseconds() } },
        });

    private async Task<JsonNode[]> TimeEntriesAsync()
    {
        var url = _server.HarvestUrl;
        using var browser = await PluginServer.StandInClientAsync($"{url}/oauth2/authorize", $"{url}/api/v2/oauth2/token");
        browser.DefaultRequestHeaders.Add("Harvest-Account-Id", "4711");
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        return JsonNode.Parse(await browser.GetStringAsync($"{url}/v2/time_entries?from={day}&to={day}"))!["time_entries"]!.AsArray().Select(e => e!).ToArray();
    }
}
