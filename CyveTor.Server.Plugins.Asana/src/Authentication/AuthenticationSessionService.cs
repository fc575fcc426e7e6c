/*
 * Runs the browser side of Asana's OAuth flow. StartSession stores a connection's configuration
 * under a fresh state key and returns the authorize URL. HandleCallbackAsync later finds that
 * session by the returned state and trades the code for tokens. The in-memory session store is the
 * only link between the two calls, so the callback must reach this same service instance.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using CyveTor.Server.Plugins.Asana.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public record AuthenticationSession(Settings.Configuration Configuration, bool IsAdminSession, bool IsTest);

public class AuthenticationSessionService(
	AuthenticationApi authenticationApi,
	ILogger<AuthenticationSessionService> logger,
	IHttpContextAccessor httpContextAccessor,
	ConnectionUrls connectionUrls,
	GlobalAppSettings appSettings)
{
	private readonly LruCache<string, AuthenticationSession> _sessions = new(expiration: TimeSpan.FromHours(1));

	public string StartSession(AuthenticationSession session)
	{
		var sessionKey = GetSessionKey();
		_sessions.Add(sessionKey, session);

		// The session key travels as the OAuth state parameter so Asana echoes it back to the
		// callback; the requested scopes are fixed here.
		return $"{appSettings.GetSnapshot().GetAsanaAuthUrl()}/-/oauth_authorize?client_id={session.Configuration.ClientId}&redirect_uri={session.Configuration.RedirectUri}&response_type=code&state={sessionKey}&scope=projects:read tasks:read workspaces:read openid email profile users:read";
	}

	private string GetSessionKey()
	{
		if(httpContextAccessor.HttpContext == null)
			throw new InvalidOperationException("HttpContext not set");

		// The key joins the request's path base and the callback action path with a new GUID, so
		// two sessions started from the same path still get distinct keys.
		var callbackUrl = (string)httpContextAccessor.HttpContext.Request.PathBase.Add($"/{connectionUrls.ApiAction("callback")}");
		return $"{callbackUrl},{Guid.NewGuid()}";
	}

	public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
	{
		AuthenticationSession? session = null;
		// Removing the session on lookup makes each state usable once; an unknown or replayed
		// state yields an error result rather than tokens.
		if(_sessions.TryGetValue(state, out session))
			_ = _sessions.Remove(state);

		try
		{
			if(session == null)
				return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);

			var tokens = await authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
				session.Configuration.ClientId,
				session.Configuration.ClientSecret,
				session.Configuration.RedirectUri,
				authorizationCode,
				cancellationToken);

			return new CallbackHandlerResult(session, tokens, null);
		}
		catch(Exception ex)
		{
			logger.LogError(ex, "Error handling callback from Asana");
			return new CallbackHandlerResult(session, null, ex.Message);
		}
	}
}
