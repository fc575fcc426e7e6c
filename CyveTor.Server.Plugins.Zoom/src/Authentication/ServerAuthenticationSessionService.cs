/*
 * Completes the Zoom authorization redirect and turns its outcome into a redirect URL string.
 * HandleCallbackAsync passes the state and code to AuthenticationSessionService. For a non-test
 * session it builds a timeline environment, reads the user id from the access token, saves the
 * refresh token through SettingsService and caches the access token. Test sessions and results
 * without a session only produce a message URL. Any exception is logged and returned as an error
 * message URL pointing to My Connections.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Zoom.Settings;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using System.Web;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

public class ServerAuthenticationSessionService(AuthenticationSessionService authenticationSessionService,
    TranslationCache translationCache, SettingsService settingsService, ConnectionUrls connectionUrls,
    ILogger<ServerAuthenticationSessionService> logger, AccessTokenCache accessTokenCache, ITenantAccessor tenantAccessor)
{
    private Tenant Tenant => tenantAccessor.Tenant;

    public async Task<string?> HandleCallbackAsync(string? state, string? authorizationCode, ServerUser? user, 
        CancellationToken cancellationToken)
    {
        // The translation is loaded before the try, so the catch block can also localize its error
        // text.
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        try
        {
            var result = await authenticationSessionService.HandleCallbackAsync(state, authorizationCode, 
                cancellationToken).ConfigureAwait(false);

            // A null session falls through to the message-only path below, the same as a test
            // session.
            if (result.Session is { IsTest: false })
            {
                // A real session that failed still redirects back to My Connections, unlike the
                // test path.
                if (result.ErrorMessage != null)
                    return connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage),
                        UrlMessageType.Error, ConnectionUrls.MyConnections);
                var systemEnvironment = new SystemEnvironment
                {
                    { "deviceSystemName", SettingsService.TimelineDeviceName },
                    { "deviceName", SettingsService.TimelineDeviceName },
                    { "environmentId", PluginEnvironmentId.Create(SettingsService.DeviceId, Tenant.UserId) }
                };
                string? userId = null;

                var jwtTokenHandler = new JwtSecurityTokenHandler();
                // If the token is not a readable JWT, userId stays null and is passed on as null.
                // SingleOrDefault throws if more than one uid claim exists, which lands in the
                // catch.
                if (jwtTokenHandler.CanReadToken(result.Tokens!.AccessToken) &&
                    jwtTokenHandler.ReadToken(result.Tokens.AccessToken) is JwtSecurityToken jwtToken)
                {
                    userId = jwtToken.Claims.SingleOrDefault(x => x.Type == "uid")?.Value;
                }

                await settingsService.CreateTimelineAndSaveRefreshTokenAsync(user!, systemEnvironment, userId, 
                    result.Tokens!.RefreshToken, cancellationToken).ConfigureAwait(false);
                
                // Expiry is stored as absolute UTC: ExpiresIn 3600 gives the current time plus one
                // hour. The cache entry is keyed by the same refresh token that was just saved.
                accessTokenCache.Add(result.Tokens.RefreshToken, result.Tokens.AccessToken, DateTime.UtcNow.AddSeconds(result.Tokens.ExpiresIn));
                
                return ConnectionUrls.MyConnections;
            }

            if (result.ErrorMessage != null)
                return connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), 
                    UrlMessageType.Error, null);
            // This line is reached for test sessions, or for a missing session with no error.
            // Neither case saves tokens.
            return connectionUrls.Message(EncodeMessage(translation.Mapper.GetValueOrDefault("zoom.testConfigurationSuccessful")),
                UrlMessageType.Normal, null);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while handling callback for Zoom plugin");
            return connectionUrls.Message(CreateErrorMessage(translation, e.Message), UrlMessageType.Error, 
                ConnectionUrls.MyConnections);
        }
    }

    /// <summary>
    /// The localized prefix is joined directly to the raw message, and the whole string is then
    /// URL-encoded.
    /// </summary>
    private string CreateErrorMessage(Translation translation, string message) => 
        EncodeMessage(translation.Mapper.GetValueOrDefault("zoom.connectionError") + message);

    /// <summary>
    /// HttpUtility.UrlEncode returns null for null input, for example when the test-success
    /// translation key is absent.
    /// </summary>
    private string? EncodeMessage(string? message) => HttpUtility.UrlEncode(message);
}
