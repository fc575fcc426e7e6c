// Stands in for FreshBooks (its sign-in and its API) for the FreshBooks plugin: the OAuth sign-in, the
// signed-in user with their businesses, a business's projects (with services and members) and clients, and its
// time entries, read by day range, created, updated and deleted.
// Data section "freshbooks": { "users": [{ "id", "email" }] (the first one signs in),
//   "businesses": [{ "id", "name", "account_id" }],
//   "projects": [{ "id", "title", "business_id", "client_id", "completed", "services": [{ "id", "name", "billable" }],
//                  "members": [identity id] }],
//   "clients": [{ "id", "organization", "fname", "lname" }],
//   "time_entries": [] (filled by the plugin's sync, each kept with its "business_id") }
// Point the server's freshBooks.authUrl and freshBooks.apiUrl at http://127.0.0.1:PORT/freshbooks.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class FreshBooksStandIn : IStandIn
{
    private const int PerPage = 100;
    private readonly OAuth _oauth = new();
    private int _lastId = 7000;

    public string Prefix => "freshbooks";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.MapAuthorize(routes, "/oauth/authorize");
        _oauth.MapToken(routes, "/auth/oauth/token");

        // The projects are read from the data as it was loaded, so that is when each was last updated.
        var loaded = DateTime.UtcNow;

        var api = _oauth.RequireToken(routes.MapGroup(""));
        api.MapGet("/auth/api/v1/users/me", () =>
        {
            var user = Items(data, "users").First();
            return Results.Json(new JsonObject
            {
                ["response"] = new JsonObject
                {
                    ["id"] = user["id"]!.DeepClone(),
                    ["email"] = user["email"]!.DeepClone(),
                    ["business_memberships"] = new JsonArray(Items(data, "businesses").Select(b => (JsonNode)new JsonObject { ["business"] = b.DeepClone() }).ToArray()),
                },
            });
        });
        api.MapGet("/projects/business/{businessId:int}/projects", (int businessId, int? page, string? updated_since) =>
        {
            // With updated_since (UTC, without an offset), only the projects updated since then.
            var updatedSince = updated_since is null ? DateTime.MinValue
                : DateTime.Parse(updated_since, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var projects = Items(data, "projects").Where(p => (int)p["business_id"]! == businessId && loaded >= updatedSince).Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p["id"]!.DeepClone(),
                ["title"] = p["title"]!.DeepClone(),
                ["client_id"] = p["client_id"]?.DeepClone(),
                ["completed"] = (bool?)p["completed"] ?? false,
                ["businessId"] = businessId,
                ["services"] = new JsonArray((p["services"] as JsonArray ?? []).Select(s => (JsonNode)new JsonObject
                {
                    ["id"] = s!["id"]!.DeepClone(), ["name"] = s["name"]!.DeepClone(), ["billable"] = (bool?)s["billable"] ?? false, ["businessId"] = businessId,
                }).ToArray()),
                ["group"] = new JsonObject { ["members"] = new JsonArray((p["members"] as JsonArray ?? []).Select(m => (JsonNode)new JsonObject { ["identity_id"] = m!.DeepClone() }).ToArray()) },
            }).ToArray();
            var (items, meta) = Page(projects, page);
            return Results.Json(new JsonObject { ["meta"] = meta, ["projects"] = items });
        });
        api.MapGet("/accounting/account/{accountId}/users/clients", (string accountId, int? page) =>
        {
            var (items, meta) = Page(Items(data, "clients").Select(c => c.DeepClone()).ToArray(), page);
            return Results.Json(new JsonObject { ["response"] = new JsonObject { ["result"] = new JsonObject { ["clients"] = items, ["page"] = meta["page"]!.DeepClone(), ["pages"] = meta["pages"]!.DeepClone() } } });
        });

        var timeEntries = api.MapGroup("/timetracking/business/{businessId:int}/time_entries");
        timeEntries.MapGet("", (int businessId, string? started_from, string? started_to, int? page) =>
        {
            var from = started_from is null ? DateTime.MinValue : DateTime.Parse(started_from, CultureInfo.InvariantCulture);
            var to = started_to is null ? DateTime.MaxValue : DateTime.Parse(started_to, CultureInfo.InvariantCulture);
            lock (data)
            {
                var (items, meta) = Page(Items(data, "time_entries")
                    .Where(t => (int?)t["business_id"] == businessId && DateTime.Parse((string)t["started_at"]!, CultureInfo.InvariantCulture) is var started && started >= from && started < to)
                    .Select(t => t.DeepClone()).ToArray(), page);
                return Results.Json(new JsonObject { ["meta"] = meta, ["time_entries"] = items });
            }
        });
        timeEntries.MapPost("", (int businessId, JsonObject body) =>
        {
            var entry = body["time_entry"]!.DeepClone().AsObject();
            lock (data)
            {
                entry["id"] = ++_lastId;
                entry["business_id"] = businessId;
                List(data, "time_entries").Add(entry);
            }
            return Results.Json(new JsonObject { ["time_entry"] = entry.DeepClone() });
        });
        timeEntries.MapPut("/{id:int}", (int businessId, int id, JsonObject body) =>
        {
            lock (data)
            {
                var list = List(data, "time_entries");
                if (list.FirstOrDefault(t => (int)t!["id"]! == id && (int?)t["business_id"] == businessId) is not { } existing)
                    return Results.NotFound();
                var entry = body["time_entry"]!.DeepClone().AsObject();
                entry["id"] = id;
                entry["business_id"] = businessId;
                list[list.IndexOf(existing)] = entry;
                return Results.Json(new JsonObject { ["time_entry"] = entry.DeepClone() });
            }
        });
        timeEntries.MapDelete("/{id:int}", (int businessId, int id) =>
        {
            lock (data)
            {
                var list = List(data, "time_entries");
                return list.FirstOrDefault(t => (int)t!["id"]! == id && (int?)t["business_id"] == businessId) is { } existing && list.Remove(existing) ? Results.NoContent() : Results.NotFound();
            }
        });
    }

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);

    private static JsonArray List(JsonObject data, string name) =>
        data[name] as JsonArray ?? (JsonArray)(data[name] = new JsonArray());

    /// <summary>The page asked for (1 by default) and its meta: the page and the number of pages.</summary>
    private static (JsonArray Items, JsonObject Meta) Page(JsonNode[] items, int? page)
    {
        var number = page is > 0 ? page.Value : 1;
        return (new JsonArray(items.Skip((number - 1) * PerPage).Take(PerPage).ToArray()),
            new JsonObject { ["page"] = number, ["pages"] = Math.Max(1, (items.Length + PerPage - 1) / PerPage) });
    }
}
