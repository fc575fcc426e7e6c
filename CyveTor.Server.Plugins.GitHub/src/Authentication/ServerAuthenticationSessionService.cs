/*
 * Turns the GitHub OAuth callback into the URL the browser is sent to next. Code exchange is
 * delegated to AuthenticationSessionService. Normal sessions then store either the admin token or
 * the user's data and return to a connections page. Test sessions only report success or failure.
 * Every error message is prefixed with a translated text and URL-encoded before
 * ConnectionUrls.Message builds the URL.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using CyveTor.Server.Plugins.GitHub.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub.Authentication;

public class ServerAuthenticationSessionService(
    AuthenticationSessionService authenticationSessionService,
    TranslationCache translationCache,
    SettingsService settingsService,
    ConnectionUrls connectionUrls,
    ILogger<ServerAuthenticationSessionService> logger,
    IMultitenancySettings multitenancySettings)
{
    private readonly AuthenticationSessionService _authenticationSessionService = authenticationSessionService;
    private readonly TranslationCache _translationCache = translationCache;
    private readonly SettingsService _settingsService = settingsService;
    private readonly ConnectionUrls _connectionUrls = connectionUrls;
    private readonly ILogger<ServerAuthenticationSessionService> _logger = logger;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;

    public async Task<string> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
    {
        // The translation is fetched outside the try block, so a failure here propagates to the
        // caller instead of becoming an error URL.
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // This is declared outside the try block so that the catch can choose the return page. It
        // stays false if the failure happens before a result exists, which sends the user to
        // MyConnections.
        var isAdminSession = false;
        try
        {
            var result = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode, cancellationToken).ConfigureAwait(false);
            isAdminSession = result
                .Session?.IsAdminSession == true;
            // When the session is null because the state was unknown, this comparison is false, so
            // that case falls through to the test-style error handling below.
            if (result.Session?.IsTest == false)
            {
                // The error is checked before the tokens because a failed exchange also leaves the
                // tokens null.
                if (result.ErrorMessage != null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), UrlMessageType.Error,
                        isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                if (result.Tokens?.AccessToken == null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, "Access token not set"), UrlMessageType.Error,
                        isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                if (isAdminSession)
                {
                    await _settingsService.SaveAdminAccessTokenAsync(result.Tokens.AccessToken).ConfigureAwait(false);
                }
                else
                {
                    await _settingsService.GetAndSaveUsersDataAsync(result.Tokens.AccessToken).ConfigureAwait(false);
                }

                // An admin returns to the settings form: the MyConnections form when multitenancy
                // is enabled, otherwise the connections configuration form. Other users return to
                // MyConnections.
                return isAdminSession
                    ? _multitenancySettings.Enabled
                        ? _connectionUrls.MyConnectionsForm("settings")
                        : _connectionUrls.ConnectionsConfigurationForm("settings")
                    : ConnectionUrls.MyConnections;
            }

            // This branch serves test sessions and unknown states; its messages carry no return
            // page.
            if (result.ErrorMessage != null)
            {
                return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), UrlMessageType.Error);
            }

            if (result.Tokens?.AccessToken == null)
            {
                return _connectionUrls.Message(CreateErrorMessage(translation, "Access token not set"), UrlMessageType.Error);
            }

            // A test session with a token and no error reports success and saves no token.
            return _connectionUrls.Message(EncodeMessage(translation.Mapper["gitHub.testConfigurationSuccessful"]), UrlMessageType.Success);
        }
        catch (Exception e)
        {
            // This also catches failures while saving the admin token or the user data, not only
            // failures of the exchange.
            _logger.LogError(e, "Error while handling callback for GitHub plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, e.Message), UrlMessageType.Error, isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
        }
    }

    /// <summary>
    /// GetValueOrDefault yields null for a missing key, and concatenating null leaves just the
    /// message. For example, a prefix of "Error: " plus "Access token not set" is URL-encoded with
    /// its spaces turned into '+'.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message) => EncodeMessage(translation.Mapper.GetValueOrDefault("gitHub.connectionError") + message);
    // message is now pure ASCII and URL-ASCII compatible
    private string EncodeMessage(string message) => System.Web.HttpUtility.UrlEncode(message);
}
