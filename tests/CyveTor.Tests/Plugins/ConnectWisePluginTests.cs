using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using CyveTor.Tests.Api;
using Newtonsoft.Json;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The ConnectWise PSA plugin (G18-G20) from the server's start against the ConnectWise stand-in: the
/// administrator configures the company, site and keys (a wrong key is refused), pairs a user with a member,
/// open tickets and charge codes become tag combinations (at most connectWisePsa.maxTicketCount a kind), and
/// tagged time goes to ConnectWise's time entries once, with a report; a second user (carol, paired with member
/// bob) syncs her own time, which leaves the other member's entries alone.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ConnectWisePluginTests : IClassFixture<ConnectWisePluginTests.Server>
{
    private readonly Server _server;

    public ConnectWisePluginTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        public string ConnectWiseUrl => StandInUrl + "/connectwise";
        public string CarolToken { get; private set; } = "";

        protected override string[] ServerPlugins => ["Server.ConnectWisePSA"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["connectWisePsa"] = new Dictionary<string, object> { ["euUrl"] = ConnectWiseUrl, ["maxTicketCount"] = 2 },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            connectwise = new
            {
                company = "acme", publicKey = "pub", privateKey = "priv", me = "ann",
                members = new object[] { new { id = 31, identifier = "ann" }, new { id = 32, identifier = "api", licenseClass = "A" }, new { id = 33, identifier = "bob" } },
                serviceTickets = new object[]
                {
                    new { id = 11, summary = "Old request", closedFlag = false, lastUpdated = "2026-01-01T00:00:00Z", owner = new { id = 31 } },
                    new { id = 12, summary = "Printer jam", closedFlag = false, lastUpdated = "2026-03-01T00:00:00Z", owner = new { id = 31 } },
                    new { id = 13, summary = "Mail down", closedFlag = false, lastUpdated = "2026-02-01T00:00:00Z", owner = new { id = 31 } },
                    new { id = 14, summary = "Done", closedFlag = true, closedDate = "2026-01-02T00:00:00Z", lastUpdated = "2026-04-01T00:00:00Z" },
                },
                projectTickets = new object[] { new { id = 21, summary = "Launch site", closedFlag = false, lastUpdated = "2026-01-01T00:00:00Z" } },
                chargeCodes = new object[] { new { id = 41, name = "Travel", lastUpdated = "2026-01-01T00:00:00Z" } },
                timeEntries = Array.Empty<object>(),
            },
        });

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // The trial for a second active user and the server's address for her set-password link, as the setup wizard stores them.
            await StoreTrialAsync(Client.BaseAddress!.ToString());
            CarolToken = (await AddUserAsync("carol@example.com", "carol", "Carol-Pass-1")).Token;
        }
    }

    [Fact]
    public async Task TicketsBecomeTagsAndTaggedTimeIsCopiedToTimeEntriesOnceWithAReport()
    {
        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/configure");
        var site = (string?)form["fields"]!.Single(f => (string?)f["id"] == "serverLocation")["options"]!.Single(o => (string?)o["name"] == "Europe")["value"];
        Assert.Equal(_server.ConnectWiseUrl, site);
        var refused = await _server.UiAsync(HttpMethod.Post, "ui-api/connectwise/configure",
            new { companyName = "acme", publicKey = "pub", privateKey = "wrong", serverLocation = site });
        Assert.Contains("401", (string?)refused["errorModels"]!.Single(e => (string?)e["fieldId"] == "serverLocation")["error"]);
        var saved = await _server.UiAsync(HttpMethod.Post, "ui-api/connectwise/configure",
            new { companyName = "acme", publicKey = "pub", privateKey = "priv", serverLocation = site });
        Assert.EndsWith("/connectwise/settings", (string?)saved["url"]);

        // The member of licence class "A" is not offered.
        var mapper = (await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/settings"))["fields"]!.Single(f => (string?)f["id"] == "userMapper");
        var members = mapper["secondValues"]!;
        Assert.Equal(["ann", "bob"], members.Select(m => (string?)m["name"]));
        var users = mapper["firstValues"]!.ToLookup(u => (string?)u["name"] == "carol");
        await _server.UiAsync(HttpMethod.Post, "ui-api/connectwise/settings", new
        {
            startingTags = "ConnectWise", showCompleted = false, assigned = false, syncToConnectWise = true,
            userMapper = new[] { new { first = users[false].Single(), second = members[0] }, new { first = users[true].Single(), second = members[1] } },
        });

        // The closed ticket is left out, and of the open ones the two last updated.
        await _server.TagCombinationsAsync("ConnectWise, Printer jam #ServiceTicket;12", "ConnectWise, Mail down #ServiceTicket;13",
            "ConnectWise, Launch site #ProjectTicket;21", "ConnectWise, Travel #ChargeCode;41");

        var start = new DateTimeOffset(DateTime.Today.AddHours(9));
        var launch = await SaveTagAsync("ConnectWise, Launch site #ProjectTicket;21", start, 0.5);
        await SaveTagAsync("ConnectWise, Printer jam #ServiceTicket;12", start.AddHours(1), 1.5);
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync");
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync");

        var entries = await TimeEntriesAsync();
        Assert.Equal([("ServiceTicket", 12, 1.5, "ann"), ("ProjectTicket", 21, 0.5, "ann")],
            entries.Select(e => ((string)e["chargeToType"]!, (int)e["chargeToId"]!, (double)e["actualHours"]!, (string)e["member"]!["identifier"]!)).OrderBy(e => e.Item2));
        Assert.All(entries, e => Assert.DoesNotContain("[CyveTor]", (string?)e["notes"] ?? ""));
        var report = Assert.Single((await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/reports"))["reports"]!.ToArray());
        Assert.Equal((2, 0), ((int)report["numberOfItems"]!, (int)report["numberOfErrors"]!));
        var items = (await _server.UiAsync(HttpMethod.Get, $"ui-api/connectwise/reportItems?id={report["reportId"]}"))["reportItems"]!;
        Assert.Equal([1800, 5400], items.Select(i => (int)i["newDurationInSeconds"]!).Order());

        // More time on a ticket changes its entry, time removed deletes it.
        await SaveTagAsync("ConnectWise, Printer jam #ServiceTicket;12", start.AddHours(4), 0.5);
        await _server.UiAsync(HttpMethod.Post, $"ui-api/personal/dayView/deleteTag?activityId={launch}");
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync");
        var entry = Assert.Single(await TimeEntriesAsync());
        Assert.Equal((12, 2.0), ((int)entry["chargeToId"]!, (double)entry["actualHours"]!));

        // Carol's sync and then the administrator's each keep the other member's entries, with a report.
        await SaveTagAsync("ConnectWise, Launch site #ProjectTicket;21", start, 0.5, _server.CarolToken);
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync", token: _server.CarolToken);
        await SaveTagAsync("ConnectWise, Mail down #ServiceTicket;13", start.AddHours(6), 1);
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync");
        Assert.Equal([(12, "ann"), (13, "ann"), (21, "bob")], (await TimeEntriesAsync()).Select(e => ((int)e["chargeToId"]!, (string)e["member"]!["identifier"]!)).Order());
        Assert.Equal(4, (await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/reports"))["reports"]!.Count());

        // An entry the sync wrote but did not record (its note still tagged) is taken over, not written twice.
        await SaveTagAsync("ConnectWise, Launch site #ProjectTicket;21", start.AddHours(8), 1);
        await PostTimeEntryAsync(new { chargeToType = "ProjectTicket", chargeToId = 21, member = new { identifier = "ann" },
            timeStart = (string)entry["timeStart"]!, actualHours = 1, notes = " [CyveTor]" });
        await _server.UiAsync(HttpMethod.Get, "ui-api/connectwise/sync");
        Assert.Equal([(12, "ann"), (13, "ann"), (21, "ann"), (21, "bob")], (await TimeEntriesAsync()).Select(e => ((int)e["chargeToId"]!, (string)e["member"]!["identifier"]!)).Order());
    }

    /// <summary>Tags the time from start on, today; the id of the activity saved.</summary>
    private async Task<string> SaveTagAsync(string tag, DateTimeOffset start, double hours, string? token = null)
    {
        var timeline = await _server.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = tag, isBillable = true, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(hours).ToUnixTimeMilliseconds() } },
        }, token: token);
        Assert.Matches("^#[0-9A-Fa-f]{6}$", (string)timeline["groups"]!.Single(g => (string?)g!["displayName"] == tag)!["color"]!);
        return (string)timeline["activities"]!.Last(a => (string?)a["displayName"] == tag)["activityId"]!;
    }

    private async Task PostTimeEntryAsync(object timeEntry)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("acme+pub:priv")));
        (await client.PostAsJsonAsync($"{_server.ConnectWiseUrl}/v4_6_release/apis/3.0/time/entries", timeEntry)).EnsureSuccessStatusCode();
    }

    private async Task<JsonNode[]> TimeEntriesAsync()
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("acme+pub:priv")));
        return JsonNode.Parse(await client.GetStringAsync($"{_server.ConnectWiseUrl}/v4_6_release/apis/3.0/time/entries?pageSize=100"))!.AsArray().Select(e => e!).ToArray();
    }
}
