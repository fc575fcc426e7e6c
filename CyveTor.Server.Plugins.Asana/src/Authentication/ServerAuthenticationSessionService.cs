/*
 * Turns an OAuth callback into a redirect URL string. AuthenticationSessionService handles the
 * state and code. For a non-test session this class then caches the access token under its refresh
 * token with an expiry, and saves either the admin tokens or the user's id and email. Test
 * sessions only report success or an error. Every failure, thrown exceptions included, becomes a
 * URL-encoded message with a translated prefix, and the return target depends on whether the
 * session was an admin one.
 */
using System.Text;
using System.Web;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.Asana.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public class ServerAuthenticationSessionService
{
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly TranslationCache _translationCache;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly ILogger<ServerAuthenticationSessionService> _logger;
    private readonly AccessTokenCache _accessTokenCache;
    private readonly IMultitenancySettings _multitenancySettings;

    public ServerAuthenticationSessionService(
        AuthenticationSessionService authenticationSessionService,
        TranslationCache translationCache,
        SettingsService settingsService,
        ConnectionUrls connectionUrls,
        ILogger<ServerAuthenticationSessionService> logger,
        AccessTokenCache accessTokenCache,
        IMultitenancySettings multitenancySettings)
    {
        _authenticationSessionService = authenticationSessionService;
        _translationCache = translationCache;
        _settingsService = settingsService;
        _connectionUrls = connectionUrls;
        _logger = logger;
        _accessTokenCache = accessTokenCache;
        _multitenancySettings = multitenancySettings;
    }
    
    public async Task<string> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        // The translation is fetched before the try, so a failure here propagates to the caller
        // instead of becoming a message URL.
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the catch can choose the return URL; it stays false if the
        // handler throws before a session is known.
        var isAdminSession = false;

        try
        {
            var result = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode, cancellationToken).ConfigureAwait(false);
            isAdminSession = result.Session?.IsAdminSession ?? false;
            var session = result.Session;
            // A null session falls through to the test-session branch below, which yields the
            // error message or the success message.
            if (session is not null && !session.IsTest)
            {
                if (result.ErrorMessage is not null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage),
                                                   returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                // Tokens can be missing even when there is no error message; in that case fixed
                // English text follows the translated prefix.
                if (result.Tokens?.AccessToken is null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, "Access token not set"),
                                                   returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                // The expiry is absolute UTC: with ExpiresInSeconds 3600 at 10:00 UTC it becomes
                // 11:00 UTC. The entry is keyed by the refresh token.
                _accessTokenCache.Add(result.Tokens.RefreshToken,
                                      result.Tokens.AccessToken,
                                      DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresInSeconds));

                if (isAdminSession)
                {
                    await _settingsService.SaveAdminAccessTokenAsync(result.Tokens).ConfigureAwait(false);
                }
                else
                {
                    // User data is keyed by the numeric OAuth Id as a string. A false result means
                    // that account is already connected, and this error is returned without a
                    // returnUrl.
                    if (!await _settingsService.TryAndSaveUsersDataAsync(result.Tokens.UserData.Id.ToString(), result.Tokens.UserData.Email)
                                               .ConfigureAwait(false))
                    {
                        return _connectionUrls.Message(CreateErrorMessage(translation, "Asana user with same account Id already connected"));
                    }
                }

                // Admins land on the "settings" form of My Connections when multitenancy is on, or
                // of Connections Configuration when it is off; other users get the plain My
                // Connections route.
                return isAdminSession
                    ? _multitenancySettings.Enabled
                        ? _connectionUrls.MyConnectionsForm("settings")
                        : _connectionUrls.ConnectionsConfigurationForm("settings")
                    : ConnectionUrls.MyConnections;
            }

            if (result.ErrorMessage is not null)
            {
                return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage));
            }

            // Reached for test sessions, and for a null session, when there is no error message;
            // it is sent with the Success message type.
            return _connectionUrls.Message(EncodeMessage(translation.Mapper["asana.testConfigurationSuccessful"]),
                                           UrlMessageType.Success);
        }
        catch (Exception e)
        {
            // Any exception, cancellation included, is logged and its Message is shown after the
            // translated prefix.
            _logger.LogError(e, "Error while handling callback for Asana plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, e.Message), returnUrl: isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
        }
    }

    private string CreateErrorMessage(Translation translation, string message)
    {
        // If the prefix lookup gives null, string concatenation treats it as empty and only the
        // message remains.
        return EncodeMessage(translation.Mapper.GetValueOrDefault("asana.connectionError") + message);
    }

    private string EncodeMessage(string message)
    {
        // UTF-8 URL encoding lets the text ride inside the redirect URL; spaces become '+'.
        return HttpUtility.UrlEncode(message, Encoding.UTF8);
    }
}
