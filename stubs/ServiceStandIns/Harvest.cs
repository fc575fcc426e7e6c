// Stands in for Harvest (its sign-in on id.getharvest.com and its API on api.harvestapp.com) for the Harvest
// plugin: the OAuth sign-in (granting the scope "harvest:{account_id}"), the signed-in user, the projects'
// user and task assignments, the account's settings, and time entries read by day range, created, updated and
// deleted. Data calls need the Harvest-Account-Id header of the account.
// Data section "harvest": { "account_id": "4711", "wants_timestamp_timers": false,
//   "users": [{ "id", "email", "name" }] (the first one signs in),
//   "projects": [{ "id", "name", "code", "users": [user id], "tasks": [{ "id", "name", "billable" }] }],
//   "time_entries": [] (filled by the plugin's sync) }
// Point the server's harvest.authUrl and harvest.apiUrl at http://127.0.0.1:PORT/harvest.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class HarvestStandIn : IStandIn
{
    private readonly OAuth _oauth = new();
    private long _lastId = 90000;

    public string Prefix => "harvest";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        var accountId = (string?)data["account_id"] ?? "1";
        // The assignments are read from the data as it was loaded, so that is when each was last updated.
        var loaded = DateTime.UtcNow;
        _oauth.MapAuthorize(routes, "/oauth2/authorize", "harvest:" + accountId);
        _oauth.MapToken(routes, "/api/v2/oauth2/token");

        var me = _oauth.RequireToken(routes.MapGroup(""));
        me.MapGet("/v2/users/me", () => Results.Json(Items(data, "users").First().DeepClone()));
        var api = _oauth.RequireToken(routes.MapGroup("/v2"));
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["Harvest-Account-Id"] == accountId ? await next(context) : Results.StatusCode(403));

        // The assignments are all active; with updated_since, only those updated since then.
        api.MapGet("/task_assignments", (bool? is_active, string? updated_since) => Results.Json(new JsonObject
        {
            ["links"] = new JsonObject(),
            ["task_assignments"] = new JsonArray(is_active == false || !UpdatedSince(loaded, updated_since) ? [] : Items(data, "projects").SelectMany(p => Tasks(p).Select(t => (JsonNode)new JsonObject
            {
                ["id"] = (long)p["id"]! * 1000 + (long)t["id"]!, ["is_active"] = true, ["created_at"] = loaded.ToString("O"), ["updated_at"] = loaded.ToString("O"),
                ["project"] = Project(p), ["task"] = new JsonObject { ["id"] = t["id"]!.DeepClone(), ["name"] = t["name"]!.DeepClone() },
                ["billable"] = (bool?)t["billable"] ?? false,
            })).ToArray()),
        }));
        api.MapGet("/user_assignments", (bool? is_active, string? updated_since) => Results.Json(new JsonObject
        {
            ["links"] = new JsonObject(),
            ["user_assignments"] = new JsonArray(is_active == false || !UpdatedSince(loaded, updated_since) ? [] : Items(data, "projects").SelectMany(p => (p["users"] as JsonArray ?? []).Select(u => (JsonNode)new JsonObject
            {
                ["id"] = (long)p["id"]! * 1000 + (long)u!, ["is_active"] = true, ["created_at"] = loaded.ToString("O"), ["updated_at"] = loaded.ToString("O"),
                ["project"] = Project(p), ["user"] = User(data, (long)u!),
            })).ToArray()),
        }));
        api.MapGet("/company", () => Results.Json(new JsonObject { ["wants_timestamp_timers"] = (bool?)data["wants_timestamp_timers"] ?? false }));

        api.MapGet("/time_entries", (DateOnly from, DateOnly to) =>
        {
            lock (data)
                return Results.Json(new JsonObject
                {
                    ["links"] = new JsonObject(),
                    ["time_entries"] = new JsonArray(List(data).Where(e => DateOnly.Parse((string)e!["spent_date"]!) is var day && day >= from && day <= to)
                        .Select(e => e!.DeepClone()).ToArray()),
                });
        });
        api.MapPost("/time_entries", (JsonObject body) =>
        {
            lock (data)
            {
                var entry = Entry(data, ++_lastId, body);
                List(data).Add(entry);
                return Results.Json(entry.DeepClone());
            }
        });
        api.MapPut("/time_entries/{id:long}", (long id, JsonObject body) =>
        {
            lock (data)
            {
                var list = List(data);
                if (list.FirstOrDefault(e => (long)e!["id"]! == id) is not { } existing)
                    return Results.NotFound();
                var entry = Entry(data, id, body);
                list[list.IndexOf(existing)] = entry;
                return Results.Json(entry.DeepClone());
            }
        });
        api.MapDelete("/time_entries/{id:long}", (long id) =>
        {
            lock (data)
            {
                var list = List(data);
                return list.FirstOrDefault(e => (long)e!["id"]! == id) is { } existing && list.Remove(existing) ? Results.Ok() : Results.NotFound();
            }
        });
    }

    /// <summary>Whether an item updated at the time given is one that updated_since (UTC, without an offset) asks for.</summary>
    private static bool UpdatedSince(DateTime updated, string? updatedSince) =>
        updatedSince is null || updated >= DateTime.Parse(updatedSince, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>A time entry as Harvest answers it, from a create or update body.</summary>
    private static JsonObject Entry(JsonObject data, long id, JsonObject body)
    {
        var project = Items(data, "projects").First(p => (long)p["id"]! == (long)body["project_id"]!);
        var task = Tasks(project).First(t => (long)t["id"]! == (long)body["task_id"]!);
        return new JsonObject
        {
            ["id"] = id,
            ["user"] = User(data, (long)body["user_id"]!),
            ["project"] = Project(project),
            ["task"] = new JsonObject { ["id"] = task["id"]!.DeepClone(), ["name"] = task["name"]!.DeepClone() },
            ["hours"] = body["hours"]!.DeepClone(),
            ["notes"] = body["notes"]?.DeepClone(),
            ["spent_date"] = body["spent_date"]!.DeepClone(),
            ["started_time"] = body["started_time"]?.DeepClone(),
            ["ended_time"] = body["ended_time"]?.DeepClone(),
            ["task_assignment"] = new JsonObject { ["id"] = (long)project["id"]! * 1000 + (long)task["id"]!, ["billable"] = (bool?)task["billable"] ?? false },
        };
    }

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);

    private static IEnumerable<JsonNode> Tasks(JsonNode project) => (project["tasks"] as JsonArray ?? []).Select(t => t!);

    private static JsonArray List(JsonObject data) =>
        data["time_entries"] as JsonArray ?? (JsonArray)(data["time_entries"] = new JsonArray());

    private static JsonObject Project(JsonNode project) =>
        new() { ["id"] = project["id"]!.DeepClone(), ["name"] = project["name"]!.DeepClone(), ["code"] = project["code"]?.DeepClone() };

    private static JsonObject User(JsonObject data, long id)
    {
        var user = Items(data, "users").First(u => (long)u["id"]! == id);
        return new JsonObject { ["id"] = id, ["name"] = user["name"]?.DeepClone() ?? user["email"]!.DeepClone() };
    }
}
