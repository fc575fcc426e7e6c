/*
 * Turns a Jira OAuth callback into the URL the browser is sent to next. It passes the state lookup
 * and code exchange to AuthenticationSessionService. For non-test sessions it then caches the
 * access token and stores admin or user data through SettingsService. For test sessions or unknown
 * states it only reports success or failure. Every error path ends as a URL-encoded, translated
 * message URL rather than an exception.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Microsoft.Extensions.Logging;
using System.Web;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class ServerAuthenticationSessionService
{
	private readonly AuthenticationSessionService _authenticationSessionService;
	private readonly TranslationCache _translationCache;
	private readonly SettingsService _settingsService;
	private readonly ConnectionUrls _connectionUrls;
	private readonly AccessTokenCache _accessTokenCache;
	private readonly ILogger<ServerAuthenticationSessionService> _logger;
	private readonly IMultitenancySettings _multitenancySettings;

	public ServerAuthenticationSessionService(
		AuthenticationSessionService authenticationSessionService,
		TranslationCache translationCache,
		SettingsService settingsService,
		ConnectionUrls connectionUrls,
		AccessTokenCache accessTokenCache,
		ILogger<ServerAuthenticationSessionService> logger,
		IMultitenancySettings multitenancySettings)
	{
		_authenticationSessionService = authenticationSessionService;
		_translationCache = translationCache;
		_settingsService = settingsService;
		_connectionUrls = connectionUrls;
		_accessTokenCache = accessTokenCache;
		_logger = logger;
		_multitenancySettings = multitenancySettings;
	}

	public async Task<string> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
	{
		// Loaded before the try so that the catch can still build a translated message.
		Translation translation = await _translationCache.GetTranslationAsync(withInvoiceTranslation: false, cancellationToken).ConfigureAwait(false);
		// Declared outside the try so that the catch can choose the admin page or the user page.
		bool isAdminSession = false;
		try
		{
			CallbackHandlerResult result = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode, cancellationToken)
				.ConfigureAwait(false);

			isAdminSession = result.Session?.IsAdminSession ?? false;
			// A null session, which comes from an unknown or expired state, fails this pattern and
			// is handled by the test branch.
			if (result.Session is { IsTest: false })
			{
				if (result.ErrorMessage != null)
				{
					return _connectionUrls.Message(
						CreateErrorMessage(translation, result.ErrorMessage),
						UrlMessageType.Error,
						isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections
					);
				}

				if (result.Tokens?.AccessToken == null)
				{
					return _connectionUrls.Message(
						CreateErrorMessage(translation, "Access token not set"),
						UrlMessageType.Error,
						isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections
					);
				}

				// Cached under the refresh token so that a later lookup by that refresh token
				// reuses this access token until it expires.
				_accessTokenCache.Add(result.Tokens.RefreshToken, result.Tokens.AccessToken, DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresInSeconds));

				if (isAdminSession)
				{
					await _settingsService.SaveAdminDataAsync(result.Tokens).ConfigureAwait(false);
				}
				else
				{
					// False means another user has already connected the same Jira account id;
					// that message uses the default type and target.
					bool isUniqueJiraAccountId = await _settingsService.TryGetAndSaveUsersDataAsync(result.Tokens).ConfigureAwait(false);
					if (!isUniqueJiraAccountId)
					{
						return _connectionUrls.Message(CreateErrorMessage(translation, "Jira user with same account Id already connected"));
					}
				}

				// Admins go to the settings form, on the my-connections page under multitenancy
				// and on the configuration page otherwise; users go to my connections.
				return isAdminSession
					? _multitenancySettings.Enabled
						? _connectionUrls.MyConnectionsForm("settings")
						: _connectionUrls.ConnectionsConfigurationForm("settings")
					: ConnectionUrls.MyConnections;
			}
			else
			{
				if (result.ErrorMessage != null)
				{
					return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage));
				}
				else
				{
					return _connectionUrls.Message(
						EncodeMessage(translation.Mapper["jira.testConfigurationSuccessful"]),
						UrlMessageType.Success
					);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error while handling callback for Jira plugin");
			string type = isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections;

			return _connectionUrls.Message(
				CreateErrorMessage(translation, ex.Message), UrlMessageType.Error, type);
		}
	}

	private string CreateErrorMessage(Translation translation, string message)
	{
		// The translated prefix, or nothing if the key is missing, goes before the message; for
		// example, "Error: " and "Access token not set" give "Error: Access token not set", which
		// is then URL-encoded.
		return EncodeMessage(translation.Mapper.GetValueOrDefault("jira.connectionError") + message);
	}

	private string EncodeMessage(string message)
	{
		// HttpUtility.UrlEncode turns spaces into '+' so the text can sit in a query string.
		return HttpUtility.UrlEncode(message);
	}
}
