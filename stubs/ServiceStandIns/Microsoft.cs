// Stands in for Microsoft's sign-in (login.microsoftonline.com) and Microsoft Graph (graph.microsoft.com) for the
// Office 365 Calendar plugin: the sign-in, the user's calendars, the events of a calendar in a time
// range (calendar view), and the mailbox time zone; collections paged by @odata.nextLink.
// Data section "microsoft": { "timeZone": "UTC", "calendars": [{ "id", "name", "hexColor", "isDefaultCalendar",
//   "events": [{ "id", "subject", "start", "end" (UTC date-times), "location", "categories": [..], "isAllDay" }] }] }
// Point the server's office365Calendar.loginUrl and office365Calendar.graphUrl at http://127.0.0.1:PORT/microsoft.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class MicrosoftStandIn : IStandIn
{
    private const int PageSize = 10;
    private readonly OAuth _oauth = new();

    public string Prefix => "microsoft";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.MapAuthorize(routes, "/common/oauth2/v2.0/authorize");
        _oauth.MapToken(routes, "/common/oauth2/v2.0/token");

        var graph = _oauth.RequireToken(routes.MapGroup("/v1.0/me"));
        graph.MapGet("/calendars", (HttpContext context) => Page(context, Calendars(data).Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c["id"]!.DeepClone(),
            ["name"] = c["name"]!.DeepClone(),
            ["hexColor"] = c["hexColor"]?.DeepClone() ?? "",
            ["isDefaultCalendar"] = (bool?)c["isDefaultCalendar"] ?? false,
        }).ToArray()));
        graph.MapGet("/calendars/{id}/calendarView", (HttpContext context, string id, string startdatetime, string enddatetime) =>
            Calendars(data).FirstOrDefault(c => (string?)c["id"] == id) is { } calendar
                ? CalendarView(context, [calendar], startdatetime, enddatetime)
                : Results.NotFound());
        graph.MapGet("/mailboxSettings/timezone", () => Results.Json(new { value = (string?)data["timeZone"] ?? "UTC" }));
    }

    private static IEnumerable<JsonNode> Calendars(JsonObject data) =>
        (data["calendars"] as JsonArray ?? []).Where(c => c is not null).Select(c => c!);

    /// <summary>The events that overlap [start, end), by start time, with their times in UTC.</summary>
    private static IResult CalendarView(HttpContext context, IEnumerable<JsonNode> calendars, string start, string end)
    {
        var from = Utc(start);
        var to = Utc(end);
        var events = calendars
            .SelectMany(c => (c["events"] as JsonArray ?? []).Where(e => e is not null).Select(e => e!))
            .Select(e => (Event: e, Start: Utc((string)e["start"]!), End: Utc((string)e["end"]!)))
            .Where(e => e.Start < to && e.End > from)
            .OrderBy(e => e.Start)
            .Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Event["id"]!.DeepClone(),
                ["subject"] = e.Event["subject"]?.DeepClone() ?? "",
                ["categories"] = e.Event["categories"]?.DeepClone() ?? new JsonArray(),
                ["start"] = DateTimeTimeZone(e.Start),
                ["end"] = DateTimeTimeZone(e.End),
                ["location"] = new JsonObject { ["displayName"] = e.Event["location"]?.DeepClone() ?? "" },
                ["isAllDay"] = (bool?)e.Event["isAllDay"] ?? false,
            })
            .ToArray();
        return Page(context, events);
    }

    private static DateTime Utc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static JsonObject DateTimeTimeZone(DateTime utc) =>
        new() { ["dateTime"] = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" };

    /// <summary>One page ($skip) of a collection, with the full address of the next page in @odata.nextLink.</summary>
    private static IResult Page(HttpContext context, JsonNode[] items)
    {
        var query = context.Request.Query;
        var skip = int.TryParse(query["$skip"], out var s) && s > 0 ? s : 0;
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(PageSize).Select(i => i.DeepClone()).ToArray()) };
        if (skip + PageSize < items.Length)
        {
            var next = new Dictionary<string, string?>(query.ToDictionary(q => q.Key, q => (string?)q.Value.ToString()))
                { ["$skip"] = (skip + PageSize).ToString() };
            var request = context.Request;
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{QueryString.Create(next)}";
        }
        return Results.Json(page);
    }
}
