using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using CyveTor.Tests.Api;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The GitHub and Office 365 Calendar plugins from the server's start, against the
/// stand-ins of GitHub and Microsoft: the administrator configures, a user connects and picks, the
/// jobs run.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class GitHubAndOffice365CalendarTests : IClassFixture<GitHubAndOffice365CalendarTests.Server>
{
    private const string Day = "2026-12-10";
    private readonly Server _server;

    public GitHubAndOffice365CalendarTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        protected override string[] ServerPlugins => ["Server.GitHub", "Server.Office365Calendar"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["gitHub"] = new Dictionary<string, object> { ["authUrl"] = StandInUrl + "/github", ["apiUrl"] = StandInUrl + "/github" },
            ["office365Calendar"] = new Dictionary<string, object> { ["loginUrl"] = StandInUrl + "/microsoft", ["graphUrl"] = StandInUrl + "/microsoft" },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            github = new
            {
                users = new[] { new { id = 501, login = "ada" }, new { id = 502, login = "bob" } },
                repositories = new[] { new { id = 11, name = "webshop", full_name = "acme/webshop" }, new { id = 12, name = "billing", full_name = "acme/billing" } },
                issues = new object[]
                {
                    Issue(1001, 11, 1, "Checkout fails, sometimes", "open", 3, "ada"),
                    Issue(1002, 11, 2, "Slow search", "open", 2, "bob"),
                    Issue(1003, 11, 3, "Old cart bug", "closed", 2, "ada"),
                    Issue(2001, 12, 1, "Invoice rounding", "open", 5),
                    Issue(2002, 12, 2, "Tax table", "closed", 60),
                },
            },
            microsoft = new
            {
                timeZone = "UTC",
                calendars = new object[]
                {
                    new
                    {
                        id = "cal-work", name = "Work", hexColor = "#3366ff", isDefaultCalendar = true, events = new object[]
                        {
                            new { id = "ev1", subject = "Standup", start = Day + "T09:00:00Z", end = Day + "T09:15:00Z", location = "Room 1", categories = new[] { "Team" } },
                            new { id = "ev2", subject = "Planning", start = Day + "T13:00:00Z", end = Day + "T14:30:00Z", location = "Room 2" },
                        },
                    },
                    new
                    {
                        id = "cal-private", name = "Private", hexColor = "#ff9900", isDefaultCalendar = false,
                        events = new object[] { new { id = "ev3", subject = "Dentist", start = Day + "T16:00:00Z", end = Day + "T17:00:00Z" } },
                    },
                },
            },
        });

        private static object Issue(int id, int repository, int number, string title, string state, int daysAgo, params string[] assignees) =>
            new { id, repository, number, title, state, assignees, updated_at = DateTime.UtcNow.AddDays(-daysAgo).ToString("O") };
    }

    [Fact]
    public async Task TheConnectionsPageListsBothPluginsInTheirTextsWithActionsTheWebAppKnows()
    {
        var page = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetConnectionConfigurationsRequest", new { });
        Assert.Equal(["GitHub", "Office 365 Calendar"], page["connectionConfigurations"]!.Select(c => (string?)c["name"]).Order());
        Assert.All(page["connectionConfigurations"]!.SelectMany(c => c["actions"]!), a => Assert.InRange((int?)a["type"] ?? -1, 0, 4));
        var onboarding = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetConnectionsForOnboardingRequest", new { });
        Assert.Equal(2, onboarding["onboardingConnections"]!.Count(c => ((string?)c["description"])?.Length > 0));

        // A plugin's own answers name the web app's types too: Post for the form's buttons, Redirect to go back.
        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/office365calendar/configure");
        Assert.Equal([3, 3, 0], form["buttons"]!.Select(b => (int?)b["type"]));
    }

    [Fact]
    public async Task GitHubIssuesOfThePickedRepositoriesBecomeTagCombinationsOfTheConnectedUser()
    {
        await _server.UiAsync(HttpMethod.Post, "ui-api/github/configure", new { clientSecret = "secret" }, HttpStatusCode.BadRequest);
        var signIn = await _server.UiAsync(HttpMethod.Post, "ui-api/github/configure", new { clientId = "client", clientSecret = "secret" });
        Assert.Equal("ui-api/github/adminConnect", (string?)signIn["url"]);
        Assert.EndsWith("connections-configuration/github/settings", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)signIn["url"]!)));

        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/github/settings");
        var repositories = form["fields"]!.Single(f => (string?)f["id"] == "repositoryList")["options"]!;
        Assert.Equal(["acme/webshop", "acme/billing"], repositories.Select(o => (string?)o["name"]));
        await _server.UiAsync(HttpMethod.Post, "ui-api/github/settings",
            new { repositoryList = new[] { 11, 12 }, showClosed = false, assigned = false, startingTags = "GitHub" });

        var types = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetUserConnectionTypesRequest", new { });
        var connect = types["connectionTypes"]!.Single(t => (string?)t["name"] == "GitHub")["action"]!;
        Assert.Equal(2, (int?)connect["type"]);
        Assert.EndsWith("my-connections", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!)));

        await _server.TagCombinationsAsync("GitHub, webshop, Checkout fails sometimes #1", "GitHub, webshop, Slow search #2", "GitHub, billing, Invoice rounding #1");

        // With closed issues, those closed within the days asked for come too.
        await _server.UiAsync(HttpMethod.Post, "ui-api/github/settings",
            new { repositoryList = new[] { 11, 12 }, showClosed = true, closedWithinDays = 30, assigned = false, startingTags = "GitHub" });
        await _server.TagCombinationsAsync("GitHub, webshop, Checkout fails sometimes #1", "GitHub, webshop, Slow search #2",
            "GitHub, webshop, Old cart bug #3", "GitHub, billing, Invoice rounding #1");

        await _server.UiAsync(HttpMethod.Get, "ui-api/github/disconnect");
        await _server.TagCombinationsAsync();
    }

    [Fact]
    public async Task Office365EventsOfThePickedCalendarShowAsATimelineInTheDayView()
    {
        await _server.UiAsync(HttpMethod.Post, "ui-api/office365calendar/configure", new { clientSecret = "secret" }, HttpStatusCode.BadRequest);
        await _server.UiAsync(HttpMethod.Post, "ui-api/office365calendar/configure", new { clientId = "client", clientSecret = "secret" });

        // A sign-in the user refuses comes back with an error and no code: the user is shown the error.
        using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _server.Client.BaseAddress })
        {
            browser.DefaultRequestHeaders.Authorization = _server.Client.DefaultRequestHeaders.Authorization;
            var refusal = await browser.GetAsync("ui-api/office365calendar/callback?state=s&error=access_denied&error_description=declined");
            Assert.Contains("messageType=error", refusal.Headers.Location?.OriginalString);
        }

        var types = await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetUserConnectionTypesRequest", new { });
        var connect = types["connectionTypes"]!.Single(t => (string?)t["name"] == "Office 365 Calendar")["action"]!;
        var signIn = await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!);
        Assert.EndsWith("my-connections/office365calendar/settings", await _server.SignInAsync(signIn));

        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/office365calendar/settings");
        Assert.Equal(["Work", "Private"], form["fields"]![0]!["options"]!.Select(o => (string?)o["name"]));
        var refused = await _server.UiAsync(HttpMethod.Post, "ui-api/office365calendar/settings", new { calendarList = Array.Empty<string>() });
        Assert.Equal("CalendarList", (string?)refused["errorModels"]![0]!["fieldId"]);
        await _server.UiAsync(HttpMethod.Post, "ui-api/office365calendar/settings", new { calendarList = new[] { "cal-work" } });

        var timeline = (await TimelinesAsync()).Single();
        Assert.True((bool?)timeline["isExternalSource"]);
        var day = await _server.UiAsync(HttpMethod.Get, $"ui-api/analytics/timelines/getActivities?timelineKey={timeline["timelineKey"]}&date={Day}");
        Assert.Equal(["Standup (Room 1) [Team]", "Planning (Room 2)"], day["activities"]!.Select(a => (string?)a["displayName"]));

        await _server.UiAsync(HttpMethod.Get, "ui-api/office365calendar/disconnect");
        Assert.Empty(await TimelinesAsync());
    }

    private async Task<JToken[]> TimelinesAsync() =>
        (await _server.UiAsync(HttpMethod.Get, $"ui-api/analytics/timelines/getTimelines?date={Day}"))["users"]!
        .SelectMany(u => u["environments"]!.SelectMany(e => e["timelines"]!)).ToArray();
}
