// The stand-ins' sign-in (OAuth 2): authorize redirects straight back to redirect_uri with a code and the state
// it was given; token exchanges a code (once) or a refresh token (as often as asked) that it issued for new tokens and refuses any other
// (400); data routes accept only the access tokens it issued (401 otherwise). One instance a service.
using System.Collections.Concurrent;

namespace ServiceStandIns;

public sealed class OAuth
{
    private readonly ConcurrentDictionary<string, bool> _codes = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();

    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>GET {path}?redirect_uri&amp;state: redirects back with a new code (and the scope granted, when given).</summary>
    public void MapAuthorize(RouteGroupBuilder routes, string path, string? scope = null) =>
        routes.MapGet(path, (HttpRequest request) =>
        {
            var code = NewValue(_codes);
            var redirectUri = request.Query["redirect_uri"].ToString();
            var values = new Dictionary<string, string?> { ["code"] = code, ["state"] = request.Query["state"].ToString() };
            if (scope != null)
                values["scope"] = scope;
            var query = QueryString.Create(values);
            return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" + query.Value![1..] : query.Value));
        });

    /// <summary>POST {path}: code or refresh_token (in the form, a JSON body or the query) for new tokens, given to answer.</summary>
    public void MapToken(RouteGroupBuilder routes, string path, Func<Tokens, object>? answer = null) =>
        routes.MapPost(path, async (HttpRequest request) =>
        {
            var values = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var json = request.HasJsonContentType() ? await request.ReadFromJsonAsync<System.Text.Json.Nodes.JsonObject>() : null;
            string Value(string name) => values?[name].ToString() is { Length: > 0 } v ? v
                : json?[name]?.ToString() is { Length: > 0 } j ? j : request.Query[name].ToString();
            var code = Value("code");
            var refreshToken = Value("refresh_token");
            var known = code.Length > 0 ? _codes.TryRemove(code, out _) : refreshToken.Length > 0 && _refreshTokens.ContainsKey(refreshToken);
            if (!known)
                return Results.BadRequest(new { error = "invalid_grant" });
            var tokens = IssueTokens();
            return Results.Json(answer is null ? tokens.ToAnswer() : answer(tokens));
        });

    /// <summary>New tokens, as if a sign-in had just happened (for a test that skips the browser's steps).</summary>
    public Tokens IssueTokens() =>
        new(NewValue(_accessTokens), NewValue(_refreshTokens), (int)AccessTokenLifetime.TotalSeconds);

    /// <summary>The access token that the request's Authorization header carries, when this stand-in issued it.</summary>
    public bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        return token.Length > 0 && _accessTokens.ContainsKey(token);
    }

    /// <summary>An endpoint filter that answers 401 to requests without an access token issued here.</summary>
    public RouteGroupBuilder RequireToken(RouteGroupBuilder routes)
    {
        routes.AddEndpointFilter(async (context, next) =>
            IsAuthorized(context.HttpContext.Request) ? await next(context) : Results.Unauthorized());
        return routes;
    }

    private static string NewValue(ConcurrentDictionary<string, bool> issued)
    {
        var value = Guid.NewGuid().ToString("N");
        issued[value] = true;
        return value;
    }

    public sealed record Tokens(string AccessToken, string RefreshToken, int ExpiresIn)
    {
        public object ToAnswer() => new { access_token = AccessToken, refresh_token = RefreshToken, expires_in = ExpiresIn, token_type = "bearer" };
    }
}
