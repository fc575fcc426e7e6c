// Stands in for Atlassian's Jira Cloud (sign-in on auth.atlassian.com and the REST API on api.atlassian.com) for the
// Jira plugin: the OAuth (3LO) sign-in, the accessible resources (one cloud site), the signed-in user, the project
// list, the issue search by the JQL the plugin writes, and the worklogs of an issue (read with their properties,
// create, update, delete), kept in memory.
// Data section "jira": { "cloudId", "users": [{ "accountId", "displayName", "emailAddress" }] (the first one signs in),
//   "projects": [{ "id", "key", "name" }],
//   "issues": [{ "id", "key", "summary", "project" (its key), "assignee" (an accountId), "created", "updated", "resolved" }],
//   "worklogs": [] (the written worklogs land here) }
// Point the server's jira.authUrl and jira.apiUrl at http://127.0.0.1:PORT/jira.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceStandIns;

public sealed class JiraStandIn : IStandIn
{
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";
    private readonly OAuth _oauth = new();
    private int _nextWorklogId = 10000;

    public string Prefix => "jira";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.MapAuthorize(routes, "/authorize");
        _oauth.MapToken(routes, "/oauth/token");

        var api = _oauth.RequireToken(routes.MapGroup(""));
        api.MapGet("/oauth/token/accessible-resources", () =>
            Results.Json(new JsonArray(new JsonObject { ["id"] = CloudId(data), ["name"] = "Jira" })));

        var site = api.MapGroup("/ex/jira/{cloudId}/rest/api");
        site.AddEndpointFilter(async (context, next) =>
            (string?)context.HttpContext.GetRouteValue("cloudId") == CloudId(data) ? await next(context) : Results.NotFound());
        site.MapGet("/3/myself", () => Results.Json(User(Items(data, "users").FirstOrDefault())));
        site.MapGet("/3/project/search", (HttpRequest request, int? startAt, int? maxResults) =>
        {
            var projects = Items(data, "projects").ToArray();
            var (start, count) = (startAt ?? 0, maxResults ?? 50);
            var isLast = start + count >= projects.Length;
            return Results.Json(new JsonObject
            {
                ["self"] = Url(request, start), ["nextPage"] = isLast ? null : Url(request, start + count),
                ["maxResults"] = count, ["startAt"] = start, ["total"] = projects.Length, ["isLast"] = isLast,
                ["values"] = new JsonArray(projects.Skip(start).Take(count).Select(p => (JsonNode)Project(p)).ToArray()),
            });
        });
        site.MapPost("/3/search/jql", (JsonObject search) =>
        {
            var issues = Search(data, (string?)search["jql"] ?? "");
            var start = int.TryParse((string?)search["nextPageToken"], out var token) ? token : 0;
            var count = (int?)search["maxResults"] ?? 50;
            return Results.Json(new JsonObject
            {
                ["startAt"] = start, ["maxResults"] = count,
                ["nextPageToken"] = start + count < issues.Length ? (start + count).ToString() : null,
                ["issues"] = new JsonArray(issues.Skip(start).Take(count).Select(i => (JsonNode)Issue(data, i)).ToArray()),
            });
        });
        site.MapGet("/3/issue/{key}/worklog", (string key, long? startedAfter, long? startedBefore) =>
        {
            if (FindIssue(data, key) is null)
                return Results.NotFound();
            lock (data)
            {
                var worklogs = Items(data, "worklogs")
                    .Where(w => (string?)w["issueKey"] == key)
                    .Where(w => startedAfter is null || Started(w).ToUnixTimeMilliseconds() >= startedAfter)
                    .Where(w => startedBefore is null || Started(w).ToUnixTimeMilliseconds() <= startedBefore)
                    .Select(w => (JsonNode)Worklog(data, w)).ToArray();
                return Results.Json(new JsonObject { ["startAt"] = 0, ["total"] = worklogs.Length, ["worklogs"] = new JsonArray(worklogs) });
            }
        });
        site.MapPost("/2/issue/{key}/worklog", (string key, JsonObject body) =>
        {
            if (FindIssue(data, key) is null)
                return Results.NotFound();
            lock (data)
            {
                var now = DateTimeOffset.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
                var worklog = new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref _nextWorklogId).ToString(), ["issueKey"] = key,
                    ["author"] = (string?)Items(data, "users").FirstOrDefault()?["accountId"], ["created"] = now,
                };
                Write(worklog, body, now);
                if (data["worklogs"] is not JsonArray worklogs)
                    data["worklogs"] = worklogs = [];
                worklogs.Add(worklog);
                return Results.Json(Worklog(data, worklog), statusCode: StatusCodes.Status201Created);
            }
        });
        site.MapPut("/3/issue/{key}/worklog/{id}", (string key, string id, JsonObject body) =>
        {
            lock (data)
            {
                if (FindWorklog(data, key, id) is not { } worklog)
                    return Results.NotFound();
                Write(worklog, body, DateTimeOffset.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
                return Results.Json(Worklog(data, worklog));
            }
        });
        site.MapDelete("/3/issue/{key}/worklog/{id}", (string key, string id) =>
        {
            lock (data)
            {
                if (FindWorklog(data, key, id) is not { } worklog)
                    return Results.NotFound();
                ((JsonArray)data["worklogs"]!).Remove(worklog);
                return Results.NoContent();
            }
        });
    }

    /// <summary>The issues that the JQL's clauses (those the plugin writes) let through, in its order.</summary>
    private static JsonNode[] Search(JsonObject data, string jql)
    {
        var issues = Items(data, "issues");
        if (Regex.Match(jql, @"project in \(([^)]*)\)") is { Success: true } projects)
        {
            var keys = projects.Groups[1].Value.Split(',').Select(k => k.Trim().Trim('\'', '"')).ToHashSet();
            issues = issues.Where(i => keys.Contains((string?)i["project"] ?? ""));
        }
        if (Regex.Match(jql, @"\(resolved is empty or resolved >= (\S+)\)") is { Success: true } resolvedSince)
            issues = issues.Where(i => Date(i["resolved"]) is not { } resolved || resolved >= DateTimeOffset.Parse(resolvedSince.Groups[1].Value, CultureInfo.InvariantCulture));
        else if (jql.Contains("resolved is empty"))
            issues = issues.Where(i => i["resolved"] is null);
        if (Regex.Match(jql, "updated > \"([^\"]+)\"") is { Success: true } updatedSince)
            issues = issues.Where(i => Date(i["updated"]) > DateTimeOffset.Parse(updatedSince.Groups[1].Value, CultureInfo.InvariantCulture));
        if (Regex.Match(jql, @"worklogDate >= (\S+) and worklogDate <= (\S+)") is { Success: true } range)
        {
            var (from, to) = (DateOnly.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture), DateOnly.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture));
            lock (data)
            {
                var withWorklogs = Items(data, "worklogs")
                    .Where(w => DateOnly.FromDateTime(Started(w).Date) >= from && DateOnly.FromDateTime(Started(w).Date) <= to)
                    .Select(w => (string?)w["issueKey"]).ToHashSet();
                issues = issues.Where(i => withWorklogs.Contains((string?)i["key"])).ToArray();
            }
        }
        if (Regex.Match(jql, @"assignee = '([^']*)'") is { Success: true } assignee)
            issues = issues.Where(i => (string?)i["assignee"] == assignee.Groups[1].Value);
        if (jql.Contains("ORDER BY createdDate DESC"))
            issues = issues.OrderByDescending(i => Date(i["created"]));
        return issues.ToArray();
    }

    /// <summary>The body's duration, start, comment and properties on a stored worklog.</summary>
    private static void Write(JsonObject worklog, JsonObject body, string now)
    {
        worklog["timeSpentSeconds"] = (int)(double)body["timeSpentSeconds"]!;
        // The plugin writes the offset without its colon (+0100).
        worklog["started"] = Regex.Replace((string)body["started"]!, @"([+-]\d{2})(\d{2})$", "$1:$2");
        worklog["comment"] = body["comment"]?.DeepClone();
        worklog["properties"] = body["properties"]?.DeepClone() ?? new JsonArray();
        worklog["updated"] = now;
    }

    private static JsonObject Worklog(JsonObject data, JsonNode worklog)
    {
        var comment = (string?)worklog["comment"];
        return new JsonObject
        {
            ["id"] = (string?)worklog["id"], ["issueId"] = (string?)FindIssue(data, (string)worklog["issueKey"]!)?["id"],
            ["timeSpentSeconds"] = (int)worklog["timeSpentSeconds"]!,
            ["started"] = Started(worklog).ToString(DateFormat, CultureInfo.InvariantCulture),
            ["created"] = (string?)worklog["created"], ["updated"] = (string?)worklog["updated"],
            ["author"] = User(Items(data, "users").FirstOrDefault(u => (string?)u["accountId"] == (string?)worklog["author"])),
            // Comments come back in Atlassian's document format: a document of paragraphs of text.
            ["comment"] = comment is null ? null : new JsonObject
            {
                ["type"] = "doc", ["version"] = 1,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "paragraph", ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = comment }) }),
            },
            ["isBillable"] = false, ["billableSeconds"] = 0,
            ["properties"] = worklog["properties"]?.DeepClone() ?? new JsonArray(),
        };
    }

    private static JsonObject Issue(JsonObject data, JsonNode issue) => new()
    {
        ["id"] = (string?)issue["id"], ["key"] = (string?)issue["key"],
        ["fields"] = new JsonObject
        {
            ["summary"] = (string?)issue["summary"],
            ["project"] = Items(data, "projects").FirstOrDefault(p => (string?)p["key"] == (string?)issue["project"]) is { } project ? Project(project) : null,
            ["assignee"] = User(Items(data, "users").FirstOrDefault(u => (string?)u["accountId"] == (string?)issue["assignee"])),
        },
    };

    private static JsonObject Project(JsonNode project) => new()
        { ["id"] = (string?)project["id"], ["key"] = (string?)project["key"], ["name"] = (string?)project["name"], ["canBrowse"] = true };

    private static JsonObject? User(JsonNode? user) => user is null ? null : new JsonObject
        { ["accountId"] = (string?)user["accountId"], ["displayName"] = (string?)user["displayName"], ["emailAddress"] = (string?)user["emailAddress"] };

    private static JsonNode? FindIssue(JsonObject data, string key) => Items(data, "issues").FirstOrDefault(i => (string?)i["key"] == key);

    private static JsonObject? FindWorklog(JsonObject data, string key, string id) =>
        Items(data, "worklogs").FirstOrDefault(w => (string?)w["issueKey"] == key && (string?)w["id"] == id) as JsonObject;

    private static DateTimeOffset Started(JsonNode worklog) => DateTimeOffset.Parse((string)worklog["started"]!, CultureInfo.InvariantCulture);

    private static DateTimeOffset? Date(JsonNode? value) => value is null ? null : DateTimeOffset.Parse((string)value!, CultureInfo.InvariantCulture);

    private static string CloudId(JsonObject data) => (string?)data["cloudId"] ?? "cloud-1";

    private static string Url(HttpRequest request, int startAt) =>
        $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?startAt={startAt}";

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) =>
        (data[name] as JsonArray ?? []).Where(n => n is not null).Select(n => n!);
}
