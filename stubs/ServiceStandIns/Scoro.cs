// Stands in for Scoro's API (a company's address, https://{subdomain}.scoro.com/api/v2) for the Scoro plugin:
// every call is a POST whose body carries the company account id and the API key (a user's login carries a
// username and password instead); lists are paged by page and per_page and filtered as the plugin's filters ask.
// Answers are { "status": "OK" | "ERROR", "statusCode", "messages": { "error": [] }, "data" }.
// Data section "scoro": { "company_account_id", "api_key", "users": [{ "id", "username", "password" }],
//   "projects": [{ "project_id", "project_name" }],
//   "tasks": [{ "event_id", "event_name", "project_id", "related_users": [user id], "is_completed", "created_date" }],
//   "time_entries": [] (filled by the plugin's sync) }
// Point the server's scoro.apiUrl at http://127.0.0.1:PORT/scoro/{0} ({0} stands for the configured subdomain).
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class ScoroStandIn : IStandIn
{
    private int _lastId = 500;

    public string Prefix => "scoro";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        var api = routes.MapGroup("/{subdomain}");
        api.MapPost("/userAuth/authenticate", (JsonObject body) =>
            Items(data, "users").FirstOrDefault(u => (string?)u["username"] == (string?)body["username"] && (string?)u["password"] == (string?)body["password"]) is { } user
                && (string?)body["company_account_id"] == (string?)data["company_account_id"]
                ? Answer(new JsonObject { ["token"] = Guid.NewGuid().ToString("N"), ["settings"] = new JsonObject { ["user_id"] = user["id"]!.DeepClone() } })
                : Refuse("Wrong username or password"));

        api.MapPost("/projects/list", (JsonObject body) => Authorized(data, body) ?? List(body, Items(data, "projects").ToArray()));
        api.MapPost("/tasks/list", (JsonObject body) =>
        {
            var filter = body["filter"] as JsonObject ?? [];
            var ids = (filter["event_id"] as JsonArray)?.Select(i => (int)i!).ToArray();
            var tasks = Items(data, "tasks")
                .Where(t => filter["is_completed"] is not { } completed || ((bool?)t["is_completed"] ?? false) == (bool)completed)
                .Where(t => ids is null || ids.Contains((int)t["event_id"]!))
                .Where(t => filter["created_date"] is not { } created || InRange((string?)t["created_date"], created))
                .Where(t => filter["datetime_completed"] is not { } done || InRange((string?)t["datetime_completed"], done))
                .Select(t =>
                {
                    var task = t.DeepClone().AsObject();
                    task["project_name"] = Items(data, "projects").FirstOrDefault(p => (int)p["project_id"]! == (int)t["project_id"]!)?["project_name"]?.DeepClone();
                    return (JsonNode)task;
                })
                .ToArray();
            return Authorized(data, body) ?? List(body, tasks);
        });
        api.MapPost("/timeEntries/list", (JsonObject body) =>
        {
            var filter = body["filter"] as JsonObject ?? [];
            var users = (filter["user_id"] as JsonArray)?.Select(u => (int)u!).ToArray();
            lock (data)
            {
                var entries = TimeEntries(data)
                    .Where(e => users is null || users.Contains((int)e!["user_id"]!))
                    .Where(e => filter["start_datetime"] is not { } range || InRange((string?)e!["start_datetime"], range))
                    .Select(e => e!.DeepClone()).ToArray();
                return Authorized(data, body) ?? List(body, entries);
            }
        });
        api.MapPost("/timeEntries/modify/{id:int?}", (int? id, JsonObject body) =>
        {
            if (Authorized(data, body) is { } refused)
                return refused;
            lock (data)
            {
                var entries = TimeEntries(data);
                var entry = body["request"]!.DeepClone().AsObject();
                entry["time_entry_id"] = id ?? ++_lastId;
                if (id is not null)
                {
                    if (entries.FirstOrDefault(e => (int)e!["time_entry_id"]! == id) is not { } existing)
                        return Refuse("Time entry not found");
                    entries[entries.IndexOf(existing)] = entry;
                }
                else
                {
                    entries.Add(entry);
                }

                return Answer(entry.DeepClone());
            }
        });
        api.MapPost("/timeEntries/delete/{id:int}", (int id, JsonObject body) =>
        {
            lock (data)
            {
                var entries = TimeEntries(data);
                return Authorized(data, body) ?? (entries.FirstOrDefault(e => (int)e!["time_entry_id"]! == id) is { } existing && entries.Remove(existing)
                    ? Answer(null)
                    : Refuse("Time entry not found"));
            }
        });
    }

    /// <summary>Null when the body names the company account and its API key; else the refusal.</summary>
    private static IResult? Authorized(JsonObject data, JsonObject body) =>
        (string?)body["apiKey"] == (string?)data["api_key"] && (string?)body["company_account_id"] == (string?)data["company_account_id"]
            ? null
            : Refuse("Invalid API key", StatusCodes.Status401Unauthorized);

    /// <summary>The page of the items that the body asks for (page from 1, per_page 100 by default).</summary>
    private static IResult List(JsonObject body, JsonNode[] items)
    {
        var perPage = (int?)body["per_page"] ?? 100;
        var page = Math.Max(1, (int?)body["page"] ?? 1);
        return Answer(new JsonArray(items.Skip((page - 1) * perPage).Take(perPage).Select(i => i.DeepClone()).ToArray()));
    }

    /// <summary>Whether a date or time lies within a filter's from_date and to_date (dates count whole days).</summary>
    private static bool InRange(string? value, JsonNode range)
    {
        if (value is null)
            return false;
        var at = DateTime.Parse(value);
        var from = DateTime.Parse((string)range["from_date"]!);
        var to = DateTime.Parse((string)range["to_date"]!);
        return at >= from && at < (to.TimeOfDay == TimeSpan.Zero ? to.AddDays(1) : to);
    }

    private static IResult Answer(JsonNode? value) =>
        Results.Json(new JsonObject { ["status"] = "OK", ["statusCode"] = 200, ["data"] = value });

    private static IResult Refuse(string message, int statusCode = StatusCodes.Status400BadRequest) =>
        Results.Json(new JsonObject { ["status"] = "ERROR", ["statusCode"] = statusCode, ["messages"] = new JsonObject { ["error"] = new JsonArray(message) } }, statusCode: statusCode);

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);

    private static JsonArray TimeEntries(JsonObject data) =>
        data["time_entries"] as JsonArray ?? (JsonArray)(data["time_entries"] = new JsonArray());
}
