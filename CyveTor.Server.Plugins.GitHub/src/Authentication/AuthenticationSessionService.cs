/*
 * Starts GitHub OAuth sign-ins and completes them on callback. StartSession stores the session in
 * an in-memory LRU cache under a fresh key and returns the authorize URL with that key as the
 * state parameter. HandleCallbackAsync looks the returned state up, removes it, and exchanges the
 * code through AuthenticationApi. The callback can only be matched by the instance that holds the
 * cache entry.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub.Authentication;
public class AuthenticationSessionService(AuthenticationApi authenticationApi, ILogger<AuthenticationSessionService> logger, IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls, GlobalAppSettings appSettings)
{
    private readonly AuthenticationApi _authenticationApi = authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger = logger;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls = connectionUrls;

    /// <summary>
    /// Entries are given a one-hour expiration, so a sign-in must be finished within that window to
    /// be found on callback.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(expiration: TimeSpan.FromHours(1));

    public string StartSession(AuthenticationSession session)
    {
        var sessionKey = GetSessionKey();
        _sessions.Add(sessionKey, session);
        // The state value carries the session key, which the OAuth callback returns as the lookup
        // key for HandleCallbackAsync.
        return appSettings.GetSnapshot().GetGitHubAuthUrl() + "/login/oauth/authorize" +
               "?client_id=" + session.Configuration.ClientId +
               "&redirect_uri=" + session.Configuration.RedirectUri +
               "&scope=user repo:status repo_deployment public_repo repo" +
               "&state=" + sessionKey;
    }

    /// <summary>
    /// The key is the request's path base joined with the API callback path, then a comma and a new
    /// GUID, so each sign-in gets a distinct key. It throws outside an HTTP request.
    /// </summary>
    private string GetSessionKey()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var pathBase = _httpContextAccessor.HttpContext.Request.PathBase.Add(new PathString("/" + _connectionUrls.ApiAction("callback")));
        return $"{pathBase},{Guid.NewGuid()}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        AuthenticationSession? session = null;
        // The entry is removed before the exchange, so a repeated callback with the same state
        // finds no session even if this exchange fails.
        if (_sessions.TryGetValue(state, out session))
        {
            _sessions.Remove(state);
        }


        try
        {
            // An unknown or expired state yields an error result with a null session instead of an
            // exception.
            if (session == null)
            {
                return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
            }

            var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync
                (session.Configuration.ClientId, session.Configuration.ClientSecret, session.Configuration.RedirectUri!, authorizationCode,
                    cancellationToken);


            return new CallbackHandlerResult(session, tokens, null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error handling callback from GitHub");
            return new CallbackHandlerResult(session, null, e.Message);
        }
    }
}
