/*
 * Runs the start and callback halves of the Jira OAuth authorization-code flow. StartSession
 * stores the session under a new state value and returns the authorize URL carrying that state.
 * HandleCallbackAsync later looks the state up, removes it, and exchanges the returned code for
 * tokens using the stored configuration. Sessions live in an in-memory cache for up to an hour, so
 * a callback must reach this same cache within that window.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using System.Web;

namespace CyveTor.Server.Plugins.Jira.Authentication;

/// <summary>
/// Carries the configuration and the admin and test flags from the start of the flow to its
/// callback.
/// </summary>
public record AuthenticationSession(Configuration Configuration, bool IsAdminSession, bool IsTest);

public class AuthenticationSessionService
{
	private readonly AuthenticationApi _authenticationApi;
	private readonly ILogger<AuthenticationSessionService> _logger;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ConnectionUrls _connectionUrls;
	private readonly GlobalAppSettings _appSettings;
	private readonly LruCache<string, AuthenticationSession> _sessions = new(expiration: TimeSpan.FromHours(1));

	public AuthenticationSessionService(
		AuthenticationApi authenticationApi,
		ILogger<AuthenticationSessionService> logger,
		IHttpContextAccessor httpContextAccessor,
		ConnectionUrls connectionUrls,
		GlobalAppSettings appSettings)
	{
		_authenticationApi = authenticationApi;
		_logger = logger;
		_httpContextAccessor = httpContextAccessor;
		_connectionUrls = connectionUrls;
		_appSettings = appSettings;
	}

	public string StartSession(AuthenticationSession session)
	{
		string state = GetSessionKey();
		_sessions.Add(state, session);
		// Requests offline_access among the scopes so that a refresh token is issued, and forces
		// the consent prompt.
		return
			_appSettings.GetSnapshot().GetJiraAuthUrl() + "/authorize?audience=api.atlassian.com&client_id=" +session.Configuration.ClientId + "&scope=read%3Ajira-user%20read%3Ajira-work%20offline_access%20write%3Ajira-work&redirect_uri=" + session.Configuration.RedirectUri + "&state=" + state + "&response_type=code&prompt=consent";
	}

	/// <summary>
	/// Needs a current HTTP request. The key is the request's path base plus the callback action
	/// path, then a comma and a new GUID, so it differs on every start.
	/// </summary>
	private string GetSessionKey()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		string callbackUrl =  _httpContextAccessor.HttpContext.Request.PathBase.Add(new PathString($"/{_connectionUrls.ApiAction("callback")}"));
		return $"{callbackUrl},{Guid.NewGuid()}";
	}

	public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
	{
		_sessions.TryGetValue(state, out AuthenticationSession? session);
		// Removed whether or not it was found, so each state can be used only once.
		_sessions.Remove(state);
		try
		{
			if (session == null)
			{
				return new(Session: null, Tokens: null, ErrorMessage: $"Could not find session with state: {state}");
			}

			JiraCredentials? tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
				session.Configuration.ClientId,
				session.Configuration.ClientSecret,
				session.Configuration.RedirectUri,
				authorizationCode,
				cancellationToken
			);

			return new(session, tokens, ErrorMessage: null);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error handling callback from Jira");
			// The session is still returned on failure so that callers can read its flags.
			return new(session, Tokens: null, ex.Message);
		}
	}
}
