using System.Text.Json.Nodes;
using CyveTor.Tests.Api;
using Newtonsoft.Json;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The FreshBooks plugin (G12-G14) from the server's start against the FreshBooks stand-in: the
/// administrator configures and connects, chooses the business, a user connects; projects and their
/// services become tag combinations, tagged time goes to FreshBooks' time entries once, with a report.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class FreshBooksPluginTests : IClassFixture<FreshBooksPluginTests.Server>
{
    private readonly Server _server;

    public FreshBooksPluginTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        public string FreshBooksUrl => StandInUrl + "/freshbooks";

        protected override string[] ServerPlugins => ["Server.FreshBooks"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["freshBooks"] = new Dictionary<string, object> { ["authUrl"] = FreshBooksUrl, ["apiUrl"] = FreshBooksUrl },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            freshbooks = new
            {
                users = new[] { new { id = 77, email = "ann@example.com" } },
                businesses = new[] { new { id = 5, name = "Acme", account_id = "acc5" } },
                projects = new object[]
                {
                    new { id = 12, title = "Web shop", business_id = 5, client_id = 3, completed = false, members = new[] { 77 },
                          services = new[] { new { id = 7, name = "Design", billable = true } } },
                    new { id = 13, title = "Old site", business_id = 5, completed = true, members = new[] { 77 }, services = Array.Empty<object>() },
                },
                clients = new[] { new { id = 3, organization = "Shop Ltd", fname = "", lname = "" } },
                time_entries = Array.Empty<object>(),
            },
        });
    }

    [Fact]
    public async Task ProjectsBecomeTagsAndTaggedTimeIsCopiedToTimeEntriesOnceWithAReport()
    {
        var connect = await _server.UiAsync(HttpMethod.Post, "ui-api/freshbooks/configure", new { clientId = "client", clientSecret = "secret" });
        Assert.EndsWith("/freshbooks/settings", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!)));
        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/settings");
        var business = form["fields"]!.Single(f => (string?)f["id"] == "selectedBusiness")["options"]!.Single();
        Assert.Equal("Acme", (string?)business["name"]);
        await _server.UiAsync(HttpMethod.Post, "ui-api/freshbooks/settings", new
        {
            startingTags = "FreshBooks", showCompleted = false, assigned = true, showClientInTag = true, syncToFreshBooks = true,
            selectedBusiness = new { id = 5, name = "Acme", accuntId = "acc5" },
        });
        Assert.EndsWith("my-connections", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/getoauthuri")));

        // The completed project is left out; the client's name comes first.
        await _server.TagCombinationsAsync("FreshBooks, Shop Ltd, Web shop #12", "FreshBooks, Shop Ltd, Web shop, Design #12;7");

        var start = new DateTimeOffset(DateTime.Today.AddHours(9));
        await _server.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = "FreshBooks, Shop Ltd, Web shop, Design #12;7", isBillable = true, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(1.5).ToUnixTimeMilliseconds() } },
        });
        var synced = await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/sync");
        Assert.Equal("Syncing with FreshBooks completed.", (string?)synced["toastMessage"]);
        await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/sync");

        var entry = Assert.Single(await TimeEntriesAsync());
        Assert.Equal((12, 7, 5400L, 77), ((int)entry["project_id"]!, (int)entry["service_id"]!, (long)entry["duration"]!, (int)entry["identity_id"]!));
        Assert.DoesNotContain("[CyveTor]", (string?)entry["note"] ?? "");
        var report = Assert.Single((await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/reports"))["reports"]!.ToArray());
        Assert.Equal((1, 0), ((int)report["numberOfItems"]!, (int)report["numberOfErrors"]!));
        var item = Assert.Single((await _server.UiAsync(HttpMethod.Get, $"ui-api/freshbooks/reportItems?id={report["reportId"]}"))["reportItems"]!.ToArray());
        Assert.Equal(5400, (int)item["newDurationInSeconds"]!);

        // An entry the sync made whose id was never recorded (its note still ends in " [CyveTor]")
        // is adopted and kept for the matching time, not deleted nor created a second time.
        await _server.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = "FreshBooks, Shop Ltd, Web shop #12", isBillable = true, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.AddHours(2).ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(3).ToUnixTimeMilliseconds() } },
        });
        var unrecorded = entry.DeepClone().AsObject();
        (unrecorded["service_id"], unrecorded["duration"], unrecorded["note"]) = (null, 3600, " [CyveTor]");
        var url = _server.FreshBooksUrl;
        using (var browser = await PluginServer.StandInClientAsync($"{url}/oauth/authorize", $"{url}/auth/oauth/token"))
            unrecorded = JsonNode.Parse(await (await browser.PostAsync($"{url}/timetracking/business/5/time_entries",
                System.Net.Http.Json.JsonContent.Create(new JsonObject { ["time_entry"] = unrecorded }))).Content.ReadAsStringAsync())!["time_entry"]!.AsObject();
        await _server.UiAsync(HttpMethod.Get, "ui-api/freshbooks/sync");
        var entries = await TimeEntriesAsync();
        Assert.Equal(2, entries.Length);
        Assert.Contains(entries, e => (int)e["id"]! == (int)unrecorded["id"]! && (long)e["duration"]! == 3600);
    }

    private async Task<JsonNode[]> TimeEntriesAsync()
    {
        var url = _server.FreshBooksUrl;
        using var browser = await PluginServer.StandInClientAsync($"{url}/oauth/authorize", $"{url}/auth/oauth/token");
        return JsonNode.Parse(await browser.GetStringAsync($"{url}/timetracking/business/5/time_entries"))!["time_entries"]!.AsArray().Select(e => e!).ToArray();
    }
}
