/*
 * Turns a Google Calendar OAuth callback into a URL built by ConnectionUrls. It loads a
 * translation, lets AuthenticationSessionService resolve the state and authorization code, then
 * branches. For a non-test setup session it saves the refresh token and caches the access token.
 * Otherwise it reports test success or failure. Message text is URL-encoded before it goes into
 * the URL.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

public class ServerAuthenticationSessionService
{
    private readonly AccessTokenCache _accessTokenCache;
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly ILogger<ServerAuthenticationSessionService> _logger;
    private readonly SettingsService _settingsService;
    private readonly TranslationCache _translationCache;
    private readonly ConnectionUrls _connectionUrls;

    public ServerAuthenticationSessionService(AuthenticationSessionService authenticationSessionService,
        TranslationCache translationCache, SettingsService settingsService, ConnectionUrls connectionUrls,
        ILogger<ServerAuthenticationSessionService> logger, AccessTokenCache accessTokenCache)
    {
        _authenticationSessionService = authenticationSessionService;
        _translationCache = translationCache;
        _settingsService = settingsService;
        _connectionUrls = connectionUrls;
        _logger = logger;
        _accessTokenCache = accessTokenCache;
    }

    public async Task<string> HandleCallbackAsync(string state, string authorizationCode, ServerUser user,
        CancellationToken cancellationToken)
    {
        // This is fetched before the try block so the catch can use it, and a failure here
        // propagates to the caller instead of becoming an error URL.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var result = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode,
                cancellationToken).ConfigureAwait(false);

            // A null session takes the test branch below, the same as a session with IsTest set.
            if (result.Session is not null && !result.Session.IsTest)
            { // it is real session of setup
                // Setup errors point back to MyConnections, while test errors below pass null
                // instead.
                if (result.ErrorMessage is not null)
                {
                    return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage),
                        UrlMessageType.Error, ConnectionUrls.MyConnections);
                }

                // The token is saved before it is cached, so a failed save reaches the catch and
                // nothing is cached.
                await _settingsService.SaveRefreshTokenAsync(result.Tokens.RefreshToken)
                    .ConfigureAwait(false);
                // The expiry is stored as an absolute UTC time; for example, an ExpiresIn of 3600
                // gives one hour from now.
                _accessTokenCache.Add(result.Tokens.RefreshToken, result.Tokens.AccessToken,
                    DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresIn));
                return _connectionUrls.MyConnectionsForm("settings", null);
            }

            // it was test handling
            if (result.ErrorMessage is not null)
            {
                return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage),
                    UrlMessageType.Error, null);
            }

            // The success text is looked up under a fixed translation key.
            var message =
                translation.Mapper.GetValueOrDefault("googleCalendar.testConfigurationSuccessful");
            return _connectionUrls.Message(EncodeMessage(message), UrlMessageType.Success, null);
            
        }
        catch (Exception ex)
        {
            // The exception's own message is appended to the translated error text shown to the
            // user.
            _logger.LogError(ex, "Error while handling callback for google calendar plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, ex.Message),
                UrlMessageType.Error, ConnectionUrls.MyConnections);
        }
    }

    /// <summary>
    /// The translated prefix and the detail are joined with no separator, then the whole string is
    /// encoded; for example, "Error: " and "timeout" become "Error%3a+timeout".
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message)
    {
        var errorText = translation.Mapper.GetValueOrDefault("googleCalendar.connectionError");
        return EncodeMessage(errorText + message);
    }

    /// <summary>
    /// HttpUtility.UrlEncode turns spaces into "+" and escapes reserved characters so the text can
    /// sit inside a URL.
    /// </summary>
    private string EncodeMessage(string message)
    {
        return HttpUtility.UrlEncode(message);
    }
}
