using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CyveTor.Tests.Api;
using Newtonsoft.Json;
using Xunit;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The Scoro plugin (G15-G17) from the server's start against the Scoro stand-in: the administrator
/// sets up the API key and settings (a wrong key is refused), the user logs in to Scoro; open tasks
/// become tag combinations, tagged time goes to Scoro's time entries once, with a sync report.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ScoroPluginTests : IClassFixture<ScoroPluginTests.Server>
{
    private readonly Server _server;

    public ScoroPluginTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        public string ScoroUrl => StandInUrl + "/scoro/acme";

        protected override string[] ServerPlugins => ["Server.Scoro"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["scoro"] = new Dictionary<string, object> { ["apiUrl"] = StandInUrl + "/scoro/{0}" },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            scoro = new
            {
                company_account_id = "acme", api_key = "key-1",
                users = new[] { new { id = 8, username = "ann", password = "pw" } },
                projects = new[] { new { project_id = 1, project_name = "Website" }, new { project_id = 2, project_name = "Support" } },
                tasks = new object[]
                {
                    new { event_id = 41, event_name = "Design, header", project_id = 1, related_users = new[] { 8 }, is_completed = false },
                    new { event_id = 42, event_name = "Hotline", project_id = 2, related_users = new[] { 8 }, is_completed = false },
                    new { event_id = 43, event_name = "Old task", project_id = 2, related_users = new[] { 8 }, is_completed = true },
                },
                time_entries = Array.Empty<object>(),
            },
        });
    }

    [Fact]
    public async Task OpenTasksBecomeTagsAndTaggedTimeIsCopiedToTimeEntriesOnceWithAReport()
    {
        var refused = await _server.UiAsync(HttpMethod.Post, "ui-api/scoro/testconnection", new { apiKey = "wrong", companyAccountId = "acme", subDomain = "acme" });
        Assert.Contains("Invalid+API+key", (string?)refused["url"]);
        await _server.UiAsync(HttpMethod.Post, "ui-api/scoro/configure", new { apiKey = "key-1", companyAccountId = "acme", subDomain = "acme" });
        await _server.UiAsync(HttpMethod.Post, "ui-api/scoro/settings", new { startingTags = "Scoro", showResolved = false, assigned = true, syncToScoro = true });
        await _server.UiAsync(HttpMethod.Post, "ui-api/scoro/userSettings", new { username = "ann", password = "pw" });

        await _server.TagCombinationsAsync("Scoro, Website, Design header #41", "Scoro, Support, Hotline #42");

        var start = new DateTimeOffset(DateTime.Today.AddHours(10));
        await _server.UiAsync(HttpMethod.Post, "ui-api/personal/dayView/saveTag", new
        {
            tagCombination = "Scoro, Support, Hotline #42", isBillable = false, date = DateTime.Today.ToString("yyyy-MM-dd"),
            timeIntervals = new[] { new { fromMilliSeconds = start.ToUnixTimeMilliseconds(), toMilliSeconds = start.AddHours(2).ToUnixTimeMilliseconds() } },
        });
        await _server.UiAsync(HttpMethod.Get, "ui-api/scoro/sync");
        await _server.UiAsync(HttpMethod.Get, "ui-api/scoro/sync");

        var entries = await (await new HttpClient().PostAsync(_server.ScoroUrl + "/timeEntries/list",
            JsonContent.Create(new { company_account_id = "acme", apiKey = "key-1" }))).Content.ReadFromJsonAsync<JsonObject>();
        var entry = Assert.Single(entries!["data"]!.AsArray())!;
        Assert.Equal((42, 8, "02:00:00"), ((int)entry["event_id"]!, (int)entry["user_id"]!, (string?)entry["duration"]));
        Assert.DoesNotContain("[CyveTor]", (string?)entry["description"] ?? "");
        var report = Assert.Single((await _server.UiAsync(HttpMethod.Get, "ui-api/scoro/reports"))["reports"]!.ToArray());
        Assert.Equal((1, 0), ((int)report["numberOfItems"]!, (int)report["numberOfErrors"]!));

        // The user logs in again with the password typed anew: the user's own link is no other user's.
        var again = await _server.UiAsync(HttpMethod.Post, "ui-api/scoro/userSettings", new { username = "ann", password = "pw" });
        Assert.Equal("private/administration/connections-settings/my-connections", (string?)again["url"]);
    }
}
