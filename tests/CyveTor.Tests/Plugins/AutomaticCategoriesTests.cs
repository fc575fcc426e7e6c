using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using CyveTor.Tests.Api;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// Automatic categories from the server's start against the categorisation stand-in: refused
/// without a licence, then under the trial the uploaded applications and websites get categories
/// that the categories report shows; a second run with unchanged categories gets 304.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class AutomaticCategoriesTests : IClassFixture<AutomaticCategoriesTests.Server>
{
    private const string Day = "2026-12-10";
    private const string Apps = """{"name":"CyveTor/Applications","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/Group","version":"1.0.0.0"}}""";
    private const string Docs = """{"name":"CyveTor/Documents","version":"1.0.0.0","baseSchema":{"name":"CyveTor/Generic/Group","version":"1.0.0.0"}}""";
    private readonly Server _server;

    public AutomaticCategoriesTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["automaticCategoryAssignment"] = new Dictionary<string, object> { ["webCatUrl"] = StandInUrl + "/webcat" },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            webcat = new
            {
                categories = new[]
                {
                    new { id = 2, name = "Development", translationKey = "categories.development", productivityType = "Productive", color = "#2e7d32" },
                    new { id = 3, name = "Entertainment", translationKey = "categories.entertainment", productivityType = "Unproductive", color = "#c62828" },
                },
                rules = new object[]
                {
                    new { type = "Application", processName = "code", categoryId = 2 },
                    new { type = "WebSite", name = "github.com", categoryId = 2 },
                    new { type = "WebSite", name = "youtube.com", categoryId = 3 },
                },
            },
        });
    }

    [Fact]
    public async Task UnderTheTrialTheUploadedApplicationsAndWebsitesGetTheServicesCategories()
    {
        await UploadAsync("apps", Apps, ("Visual Studio Code;code", 3600), ("Notepad;notepad", 600));
        await UploadAsync("docs", Docs, ("www.github.com", 1200), ("youtube.com", 900));

        // Without a licence the client has no key: the page says so, and nothing is sent.
        var check = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/CheckWebCatApiKeyRequest", new { });
        Assert.Equal("Invalid license error", (string?)check["error"]);
        Assert.DoesNotContain(_server.StandInAnswers, a => a.Contains("/webcat/"));

        await _server.StoreTrialAsync(serverUrl: null);

        await _server.UiAsync(HttpMethod.Post, "ui-api/requests/SaveEnableAutomaticCategoriesRequest", new { enable = true });
        string[] categorised = ["Development 1:20", "Entertainment 0:15"];
        var report = await ReportAsync(r => TimeByCategory(r).SequenceEqual(categorised));
        Assert.Equal(categorised, TimeByCategory(report));

        // Unchanged categories: 304, and the group no rule knows stays uncategorised.
        await _server.UiAsync(HttpMethod.Post, "ui-api/requests/AssignUnassignedGroupsRequest", new { });
        for (var until = DateTime.UtcNow.AddSeconds(20); _server.StandInAnswers.Count(a => a.StartsWith("POST /webcat/groups")) < 2 && DateTime.UtcNow < until;)
            await Task.Delay(100);
        Assert.Equal(["GET /webcat/categories 200", "POST /webcat/groups 200", "GET /webcat/categories 304", "POST /webcat/groups 200"],
            _server.StandInAnswers.Where(a => a.Contains("/webcat/")));
        Assert.Equal(report.ToString(), (await ReportAsync(_ => true)).ToString());
    }

    private static IEnumerable<string> TimeByCategory(JToken report) =>
        report["donutChart"] is JObject donut ? donut["values"]!.Select(v => $"{v["name"]} {v["tooltipValue"]}") : [];

    /// <summary>A timeline of the schema with an hour's activity a group, uploaded as the desktop client does.</summary>
    private async Task UploadAsync(string key, string schema, params (string Key, int Seconds)[] groups)
    {
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, "api/timelines", $$"""{"timelineKey":"{{key}}","name":"{{key}}","schema":{{schema}}}"""));
        var changes = groups.SelectMany((g, i) => new object[]
        {
            new { changeId = $"{2 * i + 1}-1", changeType = "New", entityId = 2 * i + 1, entityType = "Group", newValues = new { key = g.Key, name = g.Key } },
            new
            {
                changeId = $"{2 * i + 2}-1", changeType = "New", entityId = 2 * i + 2, entityType = "Activity",
                newValues = new { groupId = 2 * i + 1, timeInterval = new { start = $"{Day}T{9 + i:00}:00:00+00:00", duration = g.Seconds } },
            },
        });
        await ApiServer.ReadAsync(await _server.SendAsync(HttpMethod.Post, $"api/timelines/{key}/changes",
            "{\"schema\":" + schema + ",\"expectedLastChangeId\":null,\"changes\":" + JsonConvert.SerializeObject(changes) + "}"));
    }

    /// <summary>The categories report of the day, once it is as awaited (the assignment runs in the background).</summary>
    private async Task<JToken> ReportAsync(Func<JToken, bool> until)
    {
        JToken report;
        var end = DateTime.UtcNow.AddSeconds(20);
        do
        {
            report = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetCategoriesReportRequest", new
            {
                from = Day, to = Day, userIds = Array.Empty<string>(), groupByUnit = 0, daysOfWeek = "0,1,2,3,4,5,6", hoursOfDay = "0x24",
            });
        } while (!until(report) && DateTime.UtcNow < end && await Task.Delay(200).ContinueWith(_ => true));
        return report;
    }
}
