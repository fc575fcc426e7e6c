/*
 * Turns the OAuth callback into a redirect URL for the browser. An error reported by the provider
 * stops the flow at once. Otherwise AuthenticationSessionService resolves the session and
 * exchanges the code. For a real connection, the refresh token is saved, the access token is
 * cached and the browser goes to the settings form. For a test run or an unknown state, only a
 * success or error message is shown. Every message is localized and URL-encoded before it is
 * placed in the URL.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

using CyveTor.Server.Plugins.Office365Calendar.Settings;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public class ServerAuthenticationSessionService
{
	private readonly AuthenticationSessionService _authenticationSessionService;
	private readonly TranslationCache _translationCache;
	private readonly SettingsService _settingsService;
	private readonly ConnectionUrls _connectionUrls;
	private readonly AccessTokenCache _accessTokenCache;
	private readonly ILogger<ServerAuthenticationSessionService> _logger;

	public ServerAuthenticationSessionService(
		AuthenticationSessionService authenticationSessionService,
		TranslationCache translationCache,
		SettingsService settingsService,
		ConnectionUrls connectionUrls,
		AccessTokenCache accessTokenCache,
		ILogger<ServerAuthenticationSessionService> logger)
	{
		_authenticationSessionService = authenticationSessionService;
		_translationCache = translationCache;
		_settingsService = settingsService;
		_connectionUrls = connectionUrls;
		_accessTokenCache = accessTokenCache;
		_logger = logger;
	}

	public async Task<string> HandleCallbackAsync(
		string state,
		string authorizationCode,
		ServerUser user,
		string? error,
		string? errorDescription,
		CancellationToken cancellationToken)
	{
		// The translation is loaded first so that every error path, including the provider error,
		// can use the localized prefix.
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
		if (error != null)
		{
			return _connectionUrls.Message(
				CreateErrorMessage(translation, $"Error: {error}, Error description: {errorDescription}"),
				UrlMessageType.Error,
				ConnectionUrls.MyConnections);
		}

		try
		{
			var result = await _authenticationSessionService.HandleCallbackAsync(
					state,
					authorizationCode,
					cancellationToken)
				.ConfigureAwait(false);

			// A null session, from an unknown or reused state, fails this pattern and falls
			// through to the test path below, so its error carries no return target.
			if (result.Session is { IsTest: false })
			{
				if (result.ErrorMessage != null)
				{
					return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), UrlMessageType.Error, ConnectionUrls.MyConnections);
				}

				await _settingsService.SaveRefreshTokenAsync(
						result.Tokens!.RefreshToken)
					.ConfigureAwait(false);

				// The access token is cached under its refresh token, with an expiry of now plus
				// ExpiresIn seconds, so a value of 3600 gives one hour from now.
				_accessTokenCache.Add(
					result.Tokens!.RefreshToken,
					result.Tokens.AccessToken,
					DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresIn));

				return _connectionUrls.MyConnectionsForm("settings");
			}

			if (result.ErrorMessage != null)
			{
				return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), UrlMessageType.Error, null);
			}

			return _connectionUrls.Message(
				EncodeMessage(translation.Mapper["office365Calendar.testConfigurationSuccessful"]),
				UrlMessageType.Success,
				null);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Error while handling callback for Office365 calendar plugin");

			return _connectionUrls.Message(
				CreateErrorMessage(translation, exception.Message),
				UrlMessageType.Error,
				ConnectionUrls.MyConnections);
		}
	}

	private string CreateErrorMessage(Translation translation, string message)
	{
		// A missing translation key yields null, and concatenating null with the message leaves
		// just the message.
		return EncodeMessage(translation.Mapper.GetValueOrDefault("office365Calendar.connectionError") + message);
	}

	private string EncodeMessage(string message)
	{
		return HttpUtility.UrlEncode(message);
	}
}
