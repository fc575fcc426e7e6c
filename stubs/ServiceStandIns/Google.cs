// Stands in for Google's sign-in (accounts.google.com, oauth2.googleapis.com) and Calendar API (www.googleapis.com)
// for the Google Calendar plugin: the sign-in, the user's calendar list, and the events of a calendar that
// overlap timeMin..timeMax, by start; collections paged by maxResults and nextPageToken.
// Data section "google": { "accessTokenSeconds" (3600), "calendars": [{ "id", "summary", "backgroundColor", "description",
//   "events": [{ "id", "summary", "description", "start", "end" (date-times with their offset, or dates for all-day events) }] }] }
// Point the server's googleCalendar.authUrl, googleCalendar.tokenUrl and googleCalendar.apiUrl at http://127.0.0.1:PORT/google.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class GoogleStandIn : IStandIn
{
    private readonly OAuth _oauth = new();

    public string Prefix => "google";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.AccessTokenLifetime = TimeSpan.FromSeconds((int?)data["accessTokenSeconds"] ?? 3600);
        _oauth.MapAuthorize(routes, "/o/oauth2/v2/auth");
        _oauth.MapToken(routes, "/token");

        var api = _oauth.RequireToken(routes.MapGroup("/calendar/v3"));
        api.MapGet("/users/me/calendarList", (int? maxResults, string? pageToken) => Page(Calendars(data).Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c["id"]!.DeepClone(),
            ["summary"] = c["summary"]?.DeepClone() ?? "",
            ["backgroundColor"] = c["backgroundColor"]?.DeepClone() ?? "#9fc6e7",
            ["description"] = c["description"]?.DeepClone(),
        }).ToArray(), maxResults, pageToken));
        api.MapGet("/calendars/{calendarId}/events", (string calendarId, string timeMin, string timeMax, int? maxResults, string? pageToken) =>
        {
            if (Calendars(data).FirstOrDefault(c => (string?)c["id"] == calendarId) is not { } calendar)
                return Results.NotFound();
            var from = DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture);
            var events = (calendar["events"] as JsonArray ?? []).Where(e => e is not null)
                .Select(e => (Event: e!, Start: Time((string)e!["start"]!), End: Time((string)e!["end"]!)))
                .Where(e => e.Start < to && e.End > from)
                .OrderBy(e => e.Start)
                .Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Event["id"]!.DeepClone(),
                    ["summary"] = e.Event["summary"]?.DeepClone() ?? "",
                    ["description"] = e.Event["description"]?.DeepClone(),
                    ["start"] = EventTime((string)e.Event["start"]!),
                    ["end"] = EventTime((string)e.Event["end"]!),
                })
                .ToArray();
            return Page(events, maxResults, pageToken);
        });
    }

    private static IEnumerable<JsonNode> Calendars(JsonObject data) =>
        (data["calendars"] as JsonArray ?? []).Where(c => c is not null).Select(c => c!);

    /// <summary>A date-time with its offset, or a date (an all-day event's day, taken as UTC).</summary>
    private static DateTimeOffset Time(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static JsonObject EventTime(string value) =>
        value.Contains('T') ? new JsonObject { ["dateTime"] = value } : new JsonObject { ["date"] = value };

    /// <summary>One page of a collection; pageToken is the index of its first item.</summary>
    private static IResult Page(JsonNode[] items, int? maxResults, string? pageToken)
    {
        var size = maxResults is > 0 ? maxResults.Value : 100;
        var skip = int.TryParse(pageToken, out var s) ? s : 0;
        var page = new JsonObject { ["items"] = new JsonArray(items.Skip(skip).Take(size).Select(i => i.DeepClone()).ToArray()) };
        if (skip + size < items.Length)
            page["nextPageToken"] = (skip + size).ToString();
        return Results.Json(page);
    }
}
