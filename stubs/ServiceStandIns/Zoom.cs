// Stands in for Zoom's sign-in (zoom.us) and API (api.zoom.us) for the Zoom plugin: the sign-in, whose
// access tokens are JWTs that carry the Zoom user's id in the "uid" claim (as the plugin reads them), and the
// signed-in user's meetings, paged by next_page_token.
// Data section "zoom": { "accessTokenSeconds" (3600), "userId": "...", "meetings": [{ "uuid", "topic", "agenda", "start_time" (UTC),
//   "duration" (minutes), "timezone" (a time zone id) }] }
// Point the server's zoom.authUrl and zoom.apiUrl at http://127.0.0.1:PORT/zoom.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class ZoomStandIn : IStandIn
{
    private readonly OAuth _oauth = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();

    public string Prefix => "zoom";

    public void Map(RouteGroupBuilder routes, JsonObject data)
    {
        _oauth.AccessTokenLifetime = TimeSpan.FromSeconds((int?)data["accessTokenSeconds"] ?? 3600);
        _oauth.MapAuthorize(routes, "/oauth/authorize");
        _oauth.MapToken(routes, "/oauth/token", tokens =>
        {
            var accessToken = Jwt(new { uid = (string?)data["userId"] ?? "", jti = tokens.AccessToken });
            _accessTokens[accessToken] = true;
            return new { access_token = accessToken, refresh_token = tokens.RefreshToken, expires_in = tokens.ExpiresIn, token_type = "bearer" };
        });

        var api = routes.MapGroup("/v2");
        api.AddEndpointFilter(async (context, next) =>
            _accessTokens.ContainsKey(Bearer(context.HttpContext.Request)) ? await next(context) : Results.Unauthorized());
        api.MapGet("/users/me/meetings", (int? page_size, string? next_page_token) =>
        {
            var meetings = data["meetings"] as JsonArray ?? [];
            var size = page_size is > 0 and <= 300 ? page_size.Value : 30;
            var skip = int.TryParse(next_page_token, out var s) ? s : 0;
            return Results.Json(new JsonObject
            {
                ["page_size"] = size,
                ["total_records"] = meetings.Count,
                ["next_page_token"] = skip + size < meetings.Count ? (skip + size).ToString() : "",
                ["meetings"] = new JsonArray(meetings.Skip(skip).Take(size).Select(m => m?.DeepClone()).ToArray()),
            });
        });
    }

    private static string Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header[7..].Trim()
            : "";

    /// <summary>An unsigned-looking JWT (header.payload.signature) with the given claims; nothing checks its signature.</summary>
    private static string Jwt(object claims) =>
        string.Join('.', Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8),
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)),
            Base64Url.EncodeToString(Encoding.UTF8.GetBytes("stand-in")));
}
