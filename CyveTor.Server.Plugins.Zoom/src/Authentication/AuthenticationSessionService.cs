using System.Web;
using CyveTor.Server.Plugins.Zoom.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

/// <summary>
/// What a sign-in needs until Zoom calls back; a test session only checks the configuration.
/// </summary>
public record AuthenticationSession(Configuration Configuration, bool TestConnection = false)
{
    public bool IsTest => TestConnection;
}

public class AuthenticationSessionService(AuthenticationApi authenticationApi, GlobalAppSettings appSettings,
    ILogger<AuthenticationSessionService> logger, IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls)
{
    /// <summary>
    /// Sessions live one hour, so a sign-in finished later finds no session.
    /// </summary>
    private readonly LruCache<string, AuthenticationSession> _sessions = new(expiration: TimeSpan.FromHours(1));

    /// <summary>
    /// Keeps the session under a new state value and returns Zoom's authorize URL that carries it.
    /// </summary>
    public string StartSession(AuthenticationSession session)
    {
        var callbackUrl = (string)(httpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext not set"))
            .Request.PathBase.Add("/" + connectionUrls.ApiAction("callback"));
        var state = $"{callbackUrl},{Guid.NewGuid()}";
        _sessions.Add(state, session);

        return appSettings.GetSnapshot().GetZoomAuthUrl() + "/oauth/authorize?response_type=code" +
               $"&client_id={HttpUtility.UrlEncode(session.Configuration.ClientId)}" +
               $"&redirect_uri={HttpUtility.UrlEncode(session.Configuration.RedirectUri)}" +
               $"&state={HttpUtility.UrlEncode(state)}";
    }

    /// <summary>
    /// Each state works once; the tokens are exchanged for the code with the session's configuration.
    /// </summary>
    public async Task<CallbackHandlerResult> HandleCallbackAsync(string? state, string? authorizationCode,
        CancellationToken cancellationToken)
    {
        AuthenticationSession? session = null;
        if (state != null && _sessions.TryGetValue(state, out session))
            _sessions.Remove(state);

        if (session == null)
            return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
        try
        {
            var tokens = await authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(session.Configuration,
                authorizationCode!, cancellationToken).ConfigureAwait(false);
            return new CallbackHandlerResult(session, tokens, null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling callback from Zoom");
            return new CallbackHandlerResult(session, null, ex.Message);
        }
    }
}
