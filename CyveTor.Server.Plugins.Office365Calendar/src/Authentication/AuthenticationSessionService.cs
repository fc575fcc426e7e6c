/*
 * Runs the PKCE authorization-code sign-in against the Office 365 login endpoint. StartSession
 * stores a session under a random state key, together with a fresh code verifier, and returns an
 * authorize URL that carries that key and the verifier's challenge. HandleCallbackAsync later
 * takes the returned state, removes the matching session and trades the authorization code plus
 * the stored verifier for tokens. Sessions are held only in this service's in-memory cache, so the
 * callback must reach the same instance that started the session.
 */
using CyveTor.Server.Plugins.Office365Calendar.Settings;

using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

using Microsoft.AspNetCore.Http;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

/// <summary>
/// IsTest marks a run whose tokens are not saved. CodeVerifier is filled in by StartSession, not by
/// callers.
/// </summary>
public record AuthenticationSession(
	Configuration Configuration,
	bool IsTest,
	string? CodeVerifier = default);

public class AuthenticationSessionService
{
	private readonly AuthenticationApi _authenticationApi;
	private readonly ILogger<AuthenticationSessionService> _logger;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ConnectionUrls _connectionUrls;
	private readonly GlobalAppSettings _appSettings;

	/// <summary>
	/// Pending sessions are keyed by the state value, and the cache is created with a one-hour
	/// expiration.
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

	public string StartSession(AuthenticationSession session)
	{
		var sessionKey = GetSessionKey();
		var codeVerifier = CreateCodeVerifier();

		// The stored copy keeps the plain verifier, which the token exchange needs later. Only its
		// hash goes into the URL.
		_sessions.Add(sessionKey, session with
		{
			CodeVerifier = codeVerifier,
		});

		var codeChallenge = CreteCodeChallenge(codeVerifier);

		// Construct the authorization request URL with scopes and redirect URI
		return $"{_appSettings.GetSnapshot().GetOffice365CalendarLoginUrl()}/common/oauth2/v2.0/authorize" +
		       $"?client_id={session.Configuration.ClientId}&response_type=code" +
		       $"&redirect_uri={session.Configuration.RedirectUri}" +
		       $"&response_mode=query&scope={SettingsService.Scopes}" +
		       $"&state={sessionKey}" +
		       $"&code_challenge={codeChallenge}&code_challenge_method=S256";
	}

	/// <summary>
	/// Builds the state value from the callback path under the request's path base, a comma and a
	/// new GUID, so each call yields a distinct key. Throws when no HTTP request is in progress.
	/// </summary>
	private string GetSessionKey()
	{
		if (_httpContextAccessor.HttpContext == null)
		{
			throw new InvalidOperationException("HttpContext not set");
		}

		var callbackUrl = (string)_httpContextAccessor.HttpContext.Request.PathBase.Add("/" + _connectionUrls.ApiAction("callback"));
		return $"{callbackUrl},{Guid.NewGuid()}";
	}

	public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
	{
		// Removing the entry lets each state be used once. A replayed or unknown state leaves
		// session null.
		if (_sessions.TryGetValue(state, out var session))
		{
			_sessions.Remove(state);
		}

		try
		{
			if (session == null)
			{
				return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
			}

			var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
					session.Configuration.ClientId,
					session.Configuration.ClientSecret,
					session.Configuration.RedirectUri,
					authorizationCode,
					session.CodeVerifier!,
					cancellationToken);

			return new(session, tokens, null);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error handling callback from Office 365 calendar");

			// Session can be non-null here, so callers still see which session failed when the
			// token exchange threw.
			return new(session, null, ex.Message);
		}
	}

	private string CreateCodeVerifier()
	{
		const string ValidCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-._~";
		// The upper bound is exclusive, so the length is 43 to 127 characters.
		int length = RandomNumberGenerator.GetInt32(43, 128); // Length between 43 and 128 characters
		char[] codeVerifier = new char[length];

		for (int i = 0; i < length; i++)
		{
			codeVerifier[i] = ValidCharacters[RandomNumberGenerator.GetInt32(0, ValidCharacters.Length)];
		}

		return new string(codeVerifier);
	}

	/// <summary>
	/// Produces the Base64url form of the verifier's SHA-256 hash. The 32-byte hash gives 44 Base64
	/// characters ending in one '=', which is trimmed to 43, and '/' and '+' become '_' and '-'.
	/// </summary>
	private string CreteCodeChallenge(string codeVerifier)
	{
		using (var sha256 = SHA256.Create())
		{
			var bytes = Encoding.ASCII.GetBytes(codeVerifier);
			var hash = sha256.ComputeHash(bytes);
			return Convert.ToBase64String(hash)
			        .Replace("=", "")
			        .Replace("/", "_")
			        .Replace("+", "-");
		}
	}
}
