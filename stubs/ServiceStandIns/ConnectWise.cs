// Stands in for ConnectWise PSA's REST API for the ConnectWise PSA plugin, which reaches it through the
// stand-in SDK (stubs/Connectwise): under {site}/v4_6_release/apis/3.0 the service and project tickets, the
// charge codes, the members, the member the API keys belong to, and the time entries (list, create, patch, delete).
// Every call needs the Basic authorization "company+publicKey:privateKey" of the data's keys (else 401). Lists
// filter by the plugin's "conditions" (comparisons joined by "and" or "or": closedFlag, lastUpdated, closedDate,
// licenseClass, timeStart), sort by "orderBy" ("field desc") and page by page and pageSize.
// Data section "connectwise": { "company", "publicKey", "privateKey", "me" (the keys' member identifier),
//   "members": [{ "id", "identifier", "licenseClass" }],
//   "serviceTickets" and "projectTickets": [{ "id", "summary", "closedFlag", "closedDate", "lastUpdated", "owner": { "id" } }],
//   "chargeCodes": [{ "id", "name", "lastUpdated" }], "timeEntries": [] (filled by the plugin's sync) }
// Point the server's connectWisePsa.euUrl (or naUrl, auUrl) at http://127.0.0.1:PORT/connectwise and choose that site.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceStandIns;

public sealed class ConnectWiseStandIn : IStandIn
{
    private int _lastId = 5000;

    public string Prefix => "connectwise";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        var api = routes.MapGroup("/v4_6_release/apis/3.0").AddEndpointFilter(async (context, next) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["company"]}+{data["publicKey"]}:{data["privateKey"]}"));
            return context.HttpContext.Request.Headers.Authorization.ToString() == expected ? await next(context) : Results.Unauthorized();
        });
        api.MapGet("/service/tickets", (HttpRequest request) => List(data, "serviceTickets", request));
        api.MapGet("/project/tickets", (HttpRequest request) => List(data, "projectTickets", request));
        api.MapGet("/time/chargeCodes", (HttpRequest request) => List(data, "chargeCodes", request));
        api.MapGet("/system/info/members", (HttpRequest request) => List(data, "members", request));
        api.MapGet("/system/myMembers/info", () =>
            Items(data, "members").FirstOrDefault(m => (string?)m["identifier"] == (string?)data["me"]) is { } me ? Results.Json(me) : Results.NotFound());
        api.MapGet("/time/entries", (HttpRequest request) => List(data, "timeEntries", request));
        api.MapPost("/time/entries", (JsonObject entry) =>
        {
            lock (data)
            {
                entry["id"] = ++_lastId;
                // The member and the ticket come back as references with their names, as the plugin reads them.
                entry["member"] = Items(data, "members").FirstOrDefault(m => (string?)m["identifier"] == (string?)entry["member"]?["identifier"])?.DeepClone();
                var tickets = (string?)entry["chargeToType"] switch { "ServiceTicket" => "serviceTickets", "ProjectTicket" => "projectTickets", _ => null };
                if (tickets is not null)
                    entry["ticket"] = Items(data, tickets).FirstOrDefault(t => (int?)t["id"] == (int?)entry["chargeToId"]) is { } ticket
                        ? new JsonObject { ["id"] = ticket["id"]!.DeepClone(), ["summary"] = ticket["summary"]?.DeepClone() }
                        : null;
                entry["timeEnd"] ??= Date(entry["timeStart"]).AddHours((double?)entry["actualHours"] ?? 0).ToString("s") + "Z";
                Array(data, "timeEntries").Add(entry);
                return Results.Json(entry);
            }
        });
        api.MapPatch("/time/entries/{id:int}", (int id, JsonArray operations) =>
        {
            lock (data)
            {
                if (Items(data, "timeEntries").FirstOrDefault(t => (int?)t["id"] == id) is not JsonObject entry)
                    return Results.NotFound();
                foreach (var operation in operations.OfType<JsonObject>().Where(o => (string?)o["op"] == "replace"))
                    entry[((string)operation["path"]!).TrimStart('/')] = operation["value"]?.DeepClone();
                // The hours follow a changed start or end.
                entry["actualHours"] = (Date(entry["timeEnd"]) - Date(entry["timeStart"])).TotalHours;
                return Results.Json(entry);
            }
        });
        api.MapDelete("/time/entries/{id:int}", (int id) =>
        {
            lock (data)
                return Array(data, "timeEntries").Remove(Items(data, "timeEntries").FirstOrDefault(t => (int?)t["id"] == id)) ? Results.NoContent() : Results.NotFound();
        });
    }

    private static IResult List(JsonObject data, string name, HttpRequest request)
    {
        lock (data)
        {
            var items = Items(data, name).Where(i => Matches(i, request.Query["conditions"].ToString()));
            if (request.Query["orderBy"].ToString().Split(' ') is [var field, ..] and var order && field.Length > 0)
            {
                items = order is [_, "desc"]
                    ? items.OrderByDescending(i => i[field]?.ToString(), StringComparer.Ordinal)
                    : items.OrderBy(i => i[field]?.ToString(), StringComparer.Ordinal);
            }
            var page = int.TryParse(request.Query["page"], out var p) ? p : 1;
            var pageSize = int.TryParse(request.Query["pageSize"], out var s) ? s : 25;
            return Results.Json(new JsonArray(items.Skip((page - 1) * pageSize).Take(pageSize).Select(i => i.DeepClone()).ToArray()));
        }
    }

    /// <summary>
    /// "a or b" holds when either side holds, "a and b" when both do; each comparison is "field op value", the value a
    /// [date], a "text", true/false or a number.
    /// </summary>
    private static bool Matches(JsonNode item, string conditions) =>
        conditions.Length == 0 || conditions.Split(" or ").Any(any => any.Split(" and ").All(condition =>
        {
            var match = Regex.Match(condition.Trim(), @"^(\w+)\s*(>=|<=|!=|=|<|>)\s*(.+)$");
            var (field, op, text) = (match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
            var value = item[field];
            int? compared = text.StartsWith('[') ? value is null ? null : Date(value).CompareTo(Date(JsonValue.Create(text.Trim('[', ']'))))
                : text.StartsWith('"') ? string.CompareOrdinal(value?.ToString(), text.Trim('"'))
                : bool.TryParse(text, out var flag) ? ((bool?)value ?? false).CompareTo(flag)
                : value is null ? null : ((double)value).CompareTo(double.Parse(text, CultureInfo.InvariantCulture));
            return op switch
            {
                "=" => compared == 0, "!=" => compared != 0, "<" => compared < 0, "<=" => compared <= 0, ">" => compared > 0, _ => compared >= 0,
            };
        }));

    private static DateTime Date(JsonNode? value) =>
        DateTime.Parse((string)value!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static JsonArray Array(JsonObject data, string name) => data[name] as JsonArray ?? (JsonArray)(data[name] = new JsonArray());

    private static IEnumerable<JsonNode> Items(JsonObject data, string name) => (data[name] as JsonArray ?? []).OfType<JsonNode>();
}
