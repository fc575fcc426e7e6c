using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using CyveTor.Tests.Api;

namespace CyveTor.Tests.Plugins;

/// <summary>
/// The Zoom and Google Calendar plugins from the server's start, against the stand-ins of
/// Zoom and Google: the administrator configures, a user connects (and picks calendars), the
/// meetings and events show in the day view, the user disconnects or Zoom de-authorizes.
/// </summary>
[Collection(ApiServer.Collection)]
public sealed class ZoomAndGoogleCalendarTests : IClassFixture<ZoomAndGoogleCalendarTests.Server>
{
    private const string Day = "2026-12-10";
    private const string SecretToken = "webhook-secret";
    private readonly Server _server;

    public ZoomAndGoogleCalendarTests(Server server) => _server = server;

    public sealed class Server : PluginServer
    {
        protected override string[] ServerPlugins => ["Server.Zoom", "Server.GoogleCalendar"];

        protected override Dictionary<string, object> MoreSettings => new()
        {
            ["zoom"] = new Dictionary<string, object> { ["authUrl"] = StandInUrl + "/zoom", ["apiUrl"] = StandInUrl + "/zoom", ["secretToken"] = SecretToken },
            ["googleCalendar"] = new Dictionary<string, object>
            {
                ["authUrl"] = StandInUrl + "/google", ["tokenUrl"] = StandInUrl + "/google", ["apiUrl"] = StandInUrl + "/google",
            },
        };

        protected override string StandInData => JsonConvert.SerializeObject(new
        {
            zoom = new
            {
                userId = "zoom-user-7",
                meetings = new object[]
                {
                    Meeting("m1", "Standup", Day + "T09:00:00Z", 15),
                    Meeting("m2", "Review", Day + "T14:00:00Z", 60),
                    Meeting("m3", "Standup", "2026-12-11T09:00:00Z", 15),
                    Meeting("m4", "Customer call", "2026-12-11T15:00:00Z", 45),
                    // Zoom leaves the time zone of some meetings empty; the other meetings still show.
                    new { uuid = "m5", topic = "Quick sync", agenda = "", start_time = "2026-12-11T16:00:00Z", duration = 10, timezone = "" },
                },
            },
            google = new
            {
                // Short-lived access tokens: every read renews them with the (rotating) refresh token.
                accessTokenSeconds = 60,
                calendars = new object[]
                {
                    new
                    {
                        id = "work@example.com", summary = "Work", backgroundColor = "#16a765", events = new object[]
                        {
                            new { id = "w1", summary = "Planning", start = Day + "T10:00:00+01:00", end = Day + "T11:30:00+01:00" },
                            new { id = "w2", summary = "Retro", start = "2026-12-11T14:00:00+01:00", end = "2026-12-11T15:00:00+01:00" },
                        },
                    },
                    new
                    {
                        id = "team@example.com", summary = "Team", backgroundColor = "#4986e7", events = new object[]
                        {
                            new { id = "t1", summary = "Lunch", start = Day + "T12:00:00+01:00", end = Day + "T13:00:00+01:00" },
                            new { id = "t2", summary = "Offsite", start = "2026-12-11T09:00:00+01:00", end = "2026-12-11T12:00:00+01:00" },
                        },
                    },
                },
            },
        });

        private static object Meeting(string uuid, string topic, string start, int duration) =>
            new { uuid, topic, agenda = topic + " agenda", start_time = start, duration, timezone = "UTC" };
    }

    [Fact]
    public async Task ZoomMeetingsOfTheDayShowAsATimelineOnceTheUserConnectsUntilHeDisconnects()
    {
        var timeline = await ConnectZoomAsync();
        var day = await _server.UiAsync(HttpMethod.Get, $"ui-api/analytics/timelines/getActivities?timelineKey={timeline["timelineKey"]}&date={Day}");
        Assert.Equal(["Standup", "Review"], day["activities"]!.Select(a => (string?)a["displayName"]));
        Assert.Equal("Review agenda", (string?)day["activities"]![1]!["notes"]);

        await _server.UiAsync(HttpMethod.Get, "ui-api/zoom/disconnect");
        Assert.Empty(await TimelinesAsync("CyveTor/Zoom"));
    }

    [Fact]
    public async Task ZoomsSignedDeauthorizationRemovesTheConnectionOfItsUser()
    {
        await ConnectZoomAsync();
        var body = """{"event":"app_deauthorized","payload":{"account_id":"a1","user_id":"zoom-user-7"}}""";
        using var zoom = new HttpClient { BaseAddress = _server.Client.BaseAddress };

        Assert.Equal(HttpStatusCode.NotFound, (await DeauthorizeAsync(zoom, body, "v0=" + new string('0', 64))).StatusCode);
        Assert.Single(await TimelinesAsync("CyveTor/Zoom"));

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretToken));
        var signature = "v0=" + Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes("v0:1797000000:" + body)));
        Assert.Equal(HttpStatusCode.OK, (await DeauthorizeAsync(zoom, body, signature)).StatusCode);
        Assert.Empty(await TimelinesAsync("CyveTor/Zoom"));
    }

    [Fact]
    public async Task GoogleCalendarEventsOfThePickedCalendarsShowAsATimelineUntilTheUserDisconnects()
    {
        await _server.UiAsync(HttpMethod.Post, "ui-api/googlecalendar/configure", new { clientSecret = "secret" }, HttpStatusCode.BadRequest);
        await _server.UiAsync(HttpMethod.Post, "ui-api/googlecalendar/configure", new { clientId = "client", clientSecret = "secret" });
        var connect = await ConnectActionAsync("Google Calendar");
        Assert.EndsWith("my-connections/googlecalendar/settings", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!)));

        var form = await _server.UiAsync(HttpMethod.Get, "ui-api/googlecalendar/settings");
        Assert.Equal(["Work", "Team"], form["fields"]![0]!["options"]!.Select(o => (string?)o["name"]));
        await _server.UiAsync(HttpMethod.Post, "ui-api/googlecalendar/settings", new { calendarList = new[] { "work@example.com", "team@example.com" } });

        var timeline = Assert.Single(await TimelinesAsync("CyveTor/GoogleCalendar"));
        // Read twice: the second read renews the access token with the refresh token that the first one stored.
        for (var read = 0; read < 2; read++)
        {
            var day = await _server.UiAsync(HttpMethod.Get, $"ui-api/analytics/timelines/getActivities?timelineKey={timeline["timelineKey"]}&date={Day}");
            Assert.Equal(["Planning", "Lunch"], day["activities"]!.Select(a => (string?)a["displayName"]));
            Assert.Equal(["Work", "Team"], day["groups"]!.Select(g => (string?)g["displayName"]));
        }

        await _server.UiAsync(HttpMethod.Get, "ui-api/googlecalendar/disconnect");
        Assert.Empty(await TimelinesAsync("CyveTor/GoogleCalendar"));
    }

    /// <summary>The administrator configures Zoom (a missing client id refused), then connects as a user: his Zoom timeline.</summary>
    private async Task<JToken> ConnectZoomAsync()
    {
        // The form's test and save buttons post it (the web app's Post), cancel goes back (Redirect).
        Assert.Equal([3, 3, 0], (await _server.UiAsync(HttpMethod.Get, "ui-api/zoom/configure"))["buttons"]!.Select(b => (int?)b["type"]));
        await _server.UiAsync(HttpMethod.Post, "ui-api/zoom/configure", new { clientSecret = "secret" }, HttpStatusCode.BadRequest);
        await _server.UiAsync(HttpMethod.Post, "ui-api/zoom/configure", new { clientId = "client", clientSecret = "secret" });
        var connect = await ConnectActionAsync("Zoom");
        Assert.EndsWith("my-connections", await _server.SignInAsync(await _server.UiAsync(HttpMethod.Get, (string)connect["url"]!)));
        return Assert.Single(await TimelinesAsync("CyveTor/Zoom"));
    }

    private async Task<JToken> ConnectActionAsync(string name) =>
        (await _server.UiAsync(HttpMethod.Post, "ui-api/requests/GetUserConnectionTypesRequest", new { }))["connectionTypes"]!
        .Single(t => (string?)t["name"] == name)["action"]!;

    private static Task<HttpResponseMessage> DeauthorizeAsync(HttpClient zoom, string body, string signature)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "ui-api/zoom/deauthorize") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("x-zm-request-timestamp", "1797000000");
        request.Headers.Add("x-zm-signature", signature);
        return zoom.SendAsync(request);
    }

    private async Task<JToken[]> TimelinesAsync(string type) =>
        (await _server.UiAsync(HttpMethod.Get, $"ui-api/analytics/timelines/getTimelines?date={Day}"))["users"]!
        .SelectMany(u => u["environments"]!.SelectMany(e => e["timelines"]!))
        .Where(t => (string?)t["timelineTypeName"] == type).ToArray();
}
