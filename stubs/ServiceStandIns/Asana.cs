// Stands in for Asana (sign-in and the REST API on app.asana.com) for the Asana plugin: the OAuth app sign-in,
// whose token answer names the signed-in user, and the listings the plugin reads: workspaces, a workspace's projects
// and a project's tasks (open ones, completed ones since a date, changed ones since a time), paged by offset.
// Data section "asana": { "users": [{ "gid" (digits), "name", "email" }] (the first one signs in),
//   "workspaces": [{ "gid", "name" }], "projects": [{ "gid", "name", "workspace" (its gid) }],
//   "tasks": [{ "gid", "name", "notes", "project" (its gid), "assignee" (a user's gid), "completed_at", "modified_at" }] }
// Point the server's asana.authUrl at http://127.0.0.1:PORT/asana and asana.apiUrl at http://127.0.0.1:PORT/asana/api/1.0.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class AsanaStandIn : IStandIn
{
    private readonly OAuth _oauth = new();

    public string Prefix => "asana";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.MapAuthorize(routes, "/-/oauth_authorize");
        _oauth.MapToken(routes, "/-/oauth_token", tokens =>
        {
            var user = Items(data, "users").FirstOrDefault();
            var answer = (JsonObject)JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(tokens.ToAnswer()))!;
            answer["data"] = user is null ? null : new JsonObject
            {
                ["id"] = long.Parse((string)user["gid"]!, CultureInfo.InvariantCulture), ["gid"] = long.Parse((string)user["gid"]!, CultureInfo.InvariantCulture),
                ["email"] = (string?)user["email"], ["name"] = (string?)user["name"],
            };
            return answer;
        });

        var api = _oauth.RequireToken(routes.MapGroup("/api/1.0"));
        api.MapGet("/workspaces", (HttpContext context) =>
            Page(context, Items(data, "workspaces").Select(w => new JsonObject { ["gid"] = (string?)w["gid"], ["name"] = (string?)w["name"], ["resource_type"] = "workspace" })));
        api.MapGet("/workspaces/{gid}/projects", (HttpContext context, string gid) =>
            Page(context, Items(data, "projects").Where(p => (string?)p["workspace"] == gid)
                .Select(p => new JsonObject { ["gid"] = (string?)p["gid"], ["name"] = (string?)p["name"], ["resource_type"] = "project" })));
        api.MapGet("/projects/{gid}/tasks", (HttpContext context, string gid, string? completed_since, string? modified_since) =>
        {
            // completed_since=now keeps the open tasks only; a date keeps those completed since then as well.
            var completedSince = completed_since is null ? (DateTimeOffset?)null
                : completed_since == "now" ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(completed_since, CultureInfo.InvariantCulture);
            var modifiedSince = modified_since is null ? (DateTimeOffset?)null : DateTimeOffset.Parse(modified_since, CultureInfo.InvariantCulture);
            return Page(context, Items(data, "tasks")
                .Where(t => (string?)t["project"] == gid)
                .Where(t => completedSince is null || Date(t["completed_at"]) is not { } completed || completed >= completedSince)
                .Where(t => modifiedSince is null || Date(t["modified_at"]) >= modifiedSince)
                .Select(t => new JsonObject
                {
                    ["gid"] = (string?)t["gid"], ["name"] = (string?)t["name"], ["notes"] = (string?)t["notes"] ?? "",
                    ["assignee"] = t["assignee"] is null ? null : new JsonObject { ["gid"] = (string?)t["assignee"], ["resource_type"] = "user" },
                }));
        });
    }

    /// <summary>One page (limit, offset) and, when more follow, next_page with the offset of the next one.</summary>
    private static IResult Page(HttpContext context, IEnumerable<JsonObject> items)
    {
        var query = context.Request.Query;
        var all = items.ToArray();
        var limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : 100;
        var offset = int.TryParse(query["offset"], out var o) && o > 0 ? o : 0;
        JsonObject? next = null;
        if (offset + limit < all.Length)
        {
            var nextQuery = QueryString.Create(query.Where(q => q.Key != "offset").Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))
                .Append(KeyValuePair.Create("offset", (offset + limit).ToString())));
            var path = $"{context.Request.Path}{nextQuery}";
            next = new JsonObject
            {
                ["offset"] = (offset + limit).ToString(), ["path"] = path,
                ["uri"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{path}",
            };
        }
        return Results.Json(new JsonObject { ["data"] = new JsonArray(all.Skip(offset).Take(limit).ToArray<JsonNode>()), ["next_page"] = next });
    }

    private static DateTimeOffset? Date(JsonNode? value) => value is null ? null : DateTimeOffset.Parse((string)value!, CultureInfo.InvariantCulture);

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);
}
