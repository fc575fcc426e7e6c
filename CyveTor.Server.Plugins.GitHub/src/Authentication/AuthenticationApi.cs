/*
 * Exchanges a GitHub OAuth authorization code for tokens by posting to the configured auth host's
 * /login/oauth/access_token endpoint and parsing the JSON reply. Only the authorization-code path
 * is public, and it passes a null refresh token to the shared private builder.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GitHub.Authentication;

public class AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
{
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

    public async Task<AuthenticationTokens?> GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId, string? clientSecret, string redirectUrl, string authorizationCode, CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, null, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthenticationTokens?> GetAuthenticationTokensAsync(string clientId, string? clientSecret, string redirectUrl, string? authorizationCode, string? refreshToken, CancellationToken cancellationToken = default)
    {
        string url;
        var authUrl = appSettings.GetSnapshot().GetGitHubAuthUrl();
        // The code grant is chosen only when refreshToken is null and a code is given; any other
        // combination takes the refresh branch, including both being null.
        if (refreshToken == null && authorizationCode != null)
        {
            url =
                $"{authUrl}/login/oauth/access_token?code={authorizationCode}&redirect_uri={redirectUrl}&client_secret={clientSecret}&client_id={clientId}";
        }
        else
        {
            url =
                $"{authUrl}/login/oauth/access_token?refresh_token={refreshToken}&grant_type=refresh_token&client_secret={clientSecret}&client_id={clientId}";
        }
        var message = new HttpRequestMessage(HttpMethod.Post, url);
        // Asks for a JSON body so that ReadFromJsonAsync at the end can parse the reply.
        message.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
        using var httpClient = _httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // A failed status throws HttpRequestException carrying the response body and status code;
        // AuthenticationSessionService catches it and turns its message into an error result.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }

        // Token fields missing from the body deserialize to defaults: null strings and an
        // ExpiresIn of 0.
        return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false);
    }
}
