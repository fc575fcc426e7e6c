/*
 * Keeps pending authorization sessions in an in-memory LRU cache, keyed by a generated state
 * string, and builds the authorize URL the browser is sent to. StartSession must run inside an
 * HTTP request, because the key is built from that request's path base. The key travels as the
 * OAuth state parameter and comes back to HandleCallbackAsync. That method looks up and removes
 * the session, then exchanges the authorization code for tokens through AuthenticationApi. A
 * failed lookup or token exchange is reported through the returned CallbackHandlerResult instead
 * of being thrown.
 */
using System.Web;
using CyveTor.Server.Plugins.FreshBooks.Authentication.Models;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;
    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Created with a one-hour expiration. A state whose entry is no longer in the cache makes
    /// HandleCallbackAsync return its "Could not find session" result.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(expiration: TimeSpan.FromHours(1));

    public AuthenticationSessionService(
        AuthenticationApi authenticationApi,
        ILogger<AuthenticationSessionService> logger,
        IHttpContextAccessor httpContextAccessor,
        ConnectionUrls connectionUrls,
        GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
        _authenticationApi = authenticationApi;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        _connectionUrls = connectionUrls;
    }

    /// <summary>
    /// Start a session
    /// </summary>
    /// <param name="session">New session to add</param>
    /// <returns>Authorize URL with client id and session key (called "state")</returns>
    public string StartSession(AuthenticationSession session)
    {
        // The key is stored before the URL is built, so the state handed to the provider has a
        // matching entry.
        var key = GetSessionKey();
        _sessions.Add(key, session);
        // The key goes into the state parameter, which the provider sends back to the callback.
        // response_type=code asks for an authorization code, which HandleCallbackAsync later
        // exchanges for tokens.
        return $"{_appSettings.GetSnapshot().GetFreshBooksAuthUrl()}/oauth/authorize?client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&state={key}&response_type=code";
    }

    private string GetSessionKey()
    {
        // Throws when called outside a request, because the key depends on the current request's
        // path base.
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        // If PathBase is "/app" and ApiAction returns "x/callback", the key becomes
        // "/app/x/callback," followed by a new GUID.
        var basePath = _httpContextAccessor.HttpContext.Request.PathBase.Add("/" + _connectionUrls.ApiAction("callback"));
        // The GUID makes each key unique even when the callback path prefix is the same.
        return $"{basePath},{Guid.NewGuid()}";
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        // The entry is removed on first lookup, so a state value works only once; a repeated
        // callback gets the not-found result.
        if (_sessions.TryGetValue(state, out var session))
        {
            _sessions.Remove(state);
        }

        try
        {
            // An unknown, expired or already used state gives a result with no session and no
            // tokens.
            if (session == null)
            {
                return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
            }

            // Uses the stored session's client id, secret and redirect URI, which in OAuth must
            // match those sent in the authorize URL.
            var credentials = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                session.Configuration.ClientId, session.Configuration.ClientSecret, session.Configuration.RedirectUri, authorizationCode, cancellationToken);

            return new CallbackHandlerResult(session, credentials, null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error handling callback from FreshBooks");
            // The session is still returned on failure, so the caller can choose the admin or user
            // return page and tell test sessions from real ones.
            return new CallbackHandlerResult(session, null, e.Message);
        }
    }
}
