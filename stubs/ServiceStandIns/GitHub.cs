// Stands in for GitHub (sign-in on github.com and the REST API on api.github.com) for the GitHub plugin:
// the OAuth app sign-in, the signed-in user, the user's repositories and the issues list, paged by Link headers.
// Data section "github": { "users": [{ "id", "login" }] (the first one signs in),
//   "repositories": [{ "id", "name", "full_name" }],
//   "issues": [{ "id", "number", "title", "repository" (its id), "state" ("open"/"closed"), "assignees": [login],
//                "updated_at" }] }
// Point the server's gitHub.authUrl and gitHub.apiUrl at http://127.0.0.1:PORT/github.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class GitHubStandIn : IStandIn
{
    private readonly OAuth _oauth = new();

    public string Prefix => "github";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.MapAuthorize(routes, "/login/oauth/authorize");
        _oauth.MapToken(routes, "/login/oauth/access_token");

        var api = _oauth.RequireToken(routes.MapGroup(""));
        api.MapGet("/user", () => Results.Json(User(data, Items(data, "users").FirstOrDefault())));
        api.MapGet("/user/repos", (HttpContext context) =>
            Page(context, Items(data, "repositories").Select(r => Repository(data, r)).ToArray()));
        api.MapGet("/issues", (HttpContext context, string? state, string? since) =>
        {
            // The plugin sends since unencoded, so a "+" of its offset arrives as a space.
            var updatedSince = since is null ? (DateTimeOffset?)null
                : DateTimeOffset.Parse(since.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var issues = Items(data, "issues")
                // Open ones unless state says otherwise.
                .Where(i => ((string?)i["state"] ?? "open") == (state ?? "open"))
                .Where(i => updatedSince is null || (i["updated_at"] is { } updated && DateTimeOffset.Parse((string)updated!, CultureInfo.InvariantCulture) >= updatedSince))
                .Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i["id"]!.DeepClone(),
                    ["number"] = i["number"]!.DeepClone(),
                    ["title"] = i["title"]!.DeepClone(),
                    ["state"] = (string?)i["state"] ?? "open",
                    ["repository"] = Repository(data, Items(data, "repositories").First(r => (long)r["id"]! == (long)i["repository"]!)),
                    ["assignees"] = new JsonArray(Assignees(i)
                        .Select(a => User(data, Items(data, "users").FirstOrDefault(u => (string?)u["login"] == a)))
                        .Where(u => u is not null).ToArray()),
                })
                .ToArray();
            return Page(context, issues);
        });
    }

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);

    private static IEnumerable<string?> Assignees(JsonNode issue) =>
        (issue["assignees"] as JsonArray ?? []).Select(a => (string?)a);

    private static JsonNode? User(JsonObject data, JsonNode? user) =>
        user is null ? null : new JsonObject { ["id"] = user["id"]!.DeepClone(), ["login"] = user["login"]!.DeepClone(), ["type"] = "User" };

    private static JsonNode Repository(JsonObject data, JsonNode repository) => new JsonObject
    {
        ["id"] = repository["id"]!.DeepClone(),
        ["name"] = repository["name"]!.DeepClone(),
        ["full_name"] = repository["full_name"]?.DeepClone() ?? repository["name"]!.DeepClone(),
        ["open_issues_count"] = Items(data, "issues")
            .Count(i => (long)i["repository"]! == (long)repository["id"]! && ((string?)i["state"] ?? "open") == "open"),
    };

    /// <summary>One page (page, per_page; 30 by default) and a Link header to the next one.</summary>
    private static IResult Page(HttpContext context, JsonNode[] items)
    {
        var query = context.Request.Query;
        var page = int.TryParse(query["page"], out var p) && p > 0 ? p : 1;
        var perPage = int.TryParse(query["per_page"], out var n) && n > 0 ? n : 30;
        if (page * perPage < items.Length)
        {
            var next = new Dictionary<string, string?>(query.ToDictionary(q => q.Key, q => (string?)q.Value.ToString()))
                { ["page"] = (page + 1).ToString(), ["per_page"] = perPage.ToString() };
            var request = context.Request;
            context.Response.Headers["Link"] = $"<{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{QueryString.Create(next)}>; rel=\"next\"";
        }
        return Results.Json(new JsonArray(items.Skip((page - 1) * perPage).Take(perPage).Select(i => i.DeepClone()).ToArray()));
    }
}
