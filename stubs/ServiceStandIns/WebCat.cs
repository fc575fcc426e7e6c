// Stands in for the vendor's categorisation service (WebCat) that automatic categories call: its list of categories
// (with an ETag; 304 when unchanged) and the categorisation of application and website groups by rules. It checks no
// key's signature (it is not a licence server): a request only has to carry an "Authorization: ApiKey ..." header.
// Data section "webcat": { "categories": [{ "id", "name", "translationKey", "productivityType", "color" }],
//   "rules": [{ "type" ("Application"/"WebSite"), "name" (a website's domain or an application's name),
//               "processName", "operatingSystem", "categoryId" }] } (a rule matches on the fields it gives).
// Point the server's automaticCategoryAssignment.webCatUrl at http://127.0.0.1:PORT/webcat.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class WebCatStandIn : IStandIn
{
    public string Prefix => "webcat";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        routes.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("ApiKey ", StringComparison.OrdinalIgnoreCase)
                ? await next(context)
                : Results.Unauthorized());

        routes.MapGet("/categories", (HttpContext context) =>
        {
            var categories = new JsonObject { ["categories"] = data["categories"]?.DeepClone() ?? new JsonArray() };
            var etag = $"\"{Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(categories.ToJsonString())))}\"";
            context.Response.Headers.ETag = etag;
            return context.Request.Headers.IfNoneMatch.Contains(etag) ? Results.StatusCode(StatusCodes.Status304NotModified) : Results.Json(categories);
        });

        // Each group sent comes back with the category of the first rule it matches; groups no rule matches are left out.
        routes.MapPost("/groups", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var groups = (body?["groups"] as JsonArray ?? []).Where(g => g is not null)
                .Select(g => (Group: g!, Rule: (data["rules"] as JsonArray ?? []).FirstOrDefault(r => r is not null && Matches(r, g!))))
                .Where(m => m.Rule is not null)
                .Select(m => (JsonNode)new JsonObject
                {
                    ["type"] = m.Group["type"]?.DeepClone(),
                    ["name"] = m.Group["name"]?.DeepClone(),
                    ["operatingSystem"] = m.Group["operatingSystem"]?.DeepClone(),
                    ["processName"] = m.Group["processName"]?.DeepClone(),
                    ["categoryId"] = m.Rule!["categoryId"]!.DeepClone(),
                });
            return Results.Json(new JsonObject { ["groups"] = new JsonArray(groups.ToArray()) });
        });
    }

    /// <summary>A rule's fields that are given must agree (without regard to case); a domain also matches its subdomains.</summary>
    private static bool Matches(JsonNode rule, JsonNode group)
    {
        bool Same(string field) => rule[field] is null || string.Equals((string?)rule[field], (string?)group[field], StringComparison.OrdinalIgnoreCase);
        var name = (string?)rule["name"];
        var groupName = (string?)group["name"] ?? "";
        return Same("type") && Same("processName") && Same("operatingSystem")
               && (name is null || groupName.Equals(name, StringComparison.OrdinalIgnoreCase)
                   || (string.Equals((string?)group["type"], "WebSite", StringComparison.OrdinalIgnoreCase)
                       && groupName.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)));
    }
}
