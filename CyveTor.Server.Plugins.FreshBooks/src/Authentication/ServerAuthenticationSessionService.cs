/*
 * Turns a provider callback into the URL the browser is sent to next. It passes state and code to
 * AuthenticationSessionService, then branches on the session it gets back. For a non-test session
 * it caches the access token, saves admin or user token data through SettingsService, and returns
 * the settings or connections page. For a test session, or when no session was found, it returns a
 * message URL with either success or the error. Error texts get a translated prefix and are
 * URL-encoded, and exceptions inside the handling are logged and turned into a message URL.
 */
using System.Web;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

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
        // Loaded before the try block, so a failure here reaches the caller instead of becoming a
        // message URL.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the catch can pick the admin or user return page; it stays
        // false if the failure comes before a session is known.
        var isAdminSession = false;

        try
        {
            var result = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode, cancellationToken).ConfigureAwait(false);
            isAdminSession = result.Session?.IsAdminSession ?? false;

            // Matches only a non-null session with IsTest false; a null session from an unknown
            // state falls to the else branch.
            if (result.Session is { IsTest: false })
            {
                if (result.ErrorMessage != null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                if (result.Tokens?.AccessToken == null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, "Access token not set"), returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                // Cached under the refresh token as key, with expiry counted from now; for
                // example, ExpiresInSeconds 43200 expires twelve hours after this call.
                _accessTokenCache.Add(result.Tokens.RefreshToken, result.Tokens.AccessToken, DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresInSeconds));

                // Admin tokens are saved unconditionally. For a user, a false result from
                // TryGetAndSaveUsersDataAsync returns the message below and skips the redirect to
                // the connections page.
                if (isAdminSession)
                {
                    await _settingsService.SaveAdminDataAsync(result.Tokens).ConfigureAwait(false);
                }
                else if (!await _settingsService.TryGetAndSaveUsersDataAsync(result.Tokens).ConfigureAwait(false))
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, "FreshBooks user with same account Id already connected"));
                }

                // Admin sessions return to the settings form, on My Connections when multitenancy
                // is enabled and on Connections Configuration otherwise; user sessions go to My
                // Connections.
                return isAdminSession
                    ? (_multitenancySettings.Enabled ? _connectionUrls.MyConnectionsForm("settings") : _connectionUrls.ConnectionsConfigurationForm("settings"))
                    : ConnectionUrls.MyConnections;
            }
            else
            {
                // Test or unknown sessions cache and save nothing; only a message is returned, and
                // no return URL is passed.
                if (result.ErrorMessage != null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage));
                }

                // The success text is URL-encoded like the error texts but shown as a Normal
                // message type.
                return _connectionUrls.Message(EncodeMessage(translation.Mapper["freshBooks.testConfigurationSuccessful"]), UrlMessageType.Normal);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while handling callback for FreshBooks plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, e.Message), returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
        }
    }

    private string CreateErrorMessage(Translation translation, string message)
    {
        // If the key is missing, GetValueOrDefault yields null, and concatenating null leaves just
        // the raw message.
        return EncodeMessage(translation.Mapper.GetValueOrDefault("freshBooks.connectionError") + message);
    }

    private string EncodeMessage(string message)
    {
        // HttpUtility.UrlEncode turns spaces into '+' and escapes reserved characters; for
        // example, "a b&c" becomes "a+b%26c".
        return HttpUtility.UrlEncode(message);
    }
}
