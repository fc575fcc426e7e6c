/*
 * Runs the browser side of the OAuth authorization-code flow. Starting a session builds a state
 * key and stores the session under it for up to one hour. It then returns the authorize URL that
 * carries that key as the state parameter. When the provider calls back with that state and a
 * code, the session is taken out of the cache. The code is then exchanged for tokens using the
 * session's client settings. The start call needs an active HTTP request, because the key is
 * derived from the request's path base.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Harvest.Settings;
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

public class AuthenticationSessionService
{
    private readonly AuthenticationApi _authenticationApi;
    private readonly ILogger<AuthenticationSessionService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ConnectionUrls _connectionUrls;
    private readonly GlobalAppSettings _appSettings;

    private readonly LruCache<string, AuthenticationSession> _sessions = new(
        expiration: TimeSpan.FromHours(1)
    );

    public AuthenticationSessionService(AuthenticationApi authenticationApi,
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

    public string StartSession(AuthenticationSession session)
    {
        // The state key doubles as the cache key, so the callback can find this session only if
        // the provider echoes the state back unchanged.
        var sessionKey = GetSessionKey();
        _sessions.Add(sessionKey, session);

        var accessUrl = $"{_appSettings.GetSnapshot().GetHarvestAuthUrl()}/oauth2/authorize?client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&state={sessionKey}&response_type=code";

        return accessUrl;
    }

    private string GetSessionKey()
    {
        if (_httpContextAccessor.HttpContext is null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        // The key has the form "{PathBase}/{callback action path},{new GUID}". The GUID keeps keys
        // unique when the same callback path is used by concurrent sessions.
        var uriRegistrationPath = _httpContextAccessor.HttpContext.Request.PathBase.Add(PathString.FromUriComponent("/" + _connectionUrls.ApiAction("callback")));
        var stateValue = $"{uriRegistrationPath},{Guid.NewGuid()}";

        return stateValue;
    }

    public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        AuthenticationSession? session = null;
        // The session is removed as soon as it is found, so each state value can complete a
        // callback at most once, even if the token exchange fails.
        if (_sessions.TryGetValue(state, out var s))
        {
            _sessions.Remove(state);
            session = s;
        }

        try
        {
            // An unknown or expired state returns an error result instead of throwing.
            if (session is null)
            {
                return new CallbackHandlerResult(null, null, Error: $"Could not find session with state: {state}");
            }

            var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                clientId: session.Configuration.ClientId,
                clientSecret: session.Configuration.ClientSecret,
                redirectUrl: session.Configuration.RedirectUri,
                authorizationCode: authorizationCode,
                cancellationToken: cancellationToken
            );

            return new CallbackHandlerResult(session, tokens, Error: null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error handling callback from Harvest");
            return new CallbackHandlerResult(session, null, e.Message);
        }
    }
}
