/*
 * Exchanges either an authorization code or a refresh token for OAuth 2.0 tokens by posting a form
 * to the token endpoint under the configured login URL. Both public methods pass nulls for the
 * fields their grant does not use and funnel into one private method, which picks the grant type
 * from which input is set. A non-success response becomes an HttpRequestException carrying the
 * response body and status code. A success body is read as JSON into AuthenticationTokens.
 */
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _appSettings;

    public AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
    }

    public async Task<AuthenticationTokens>
        GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId, string clientSecret, string redirectUrl,
            string authorizationCode, string codeVerifier, CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, codeVerifier,
            null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AuthenticationTokens> GetAuthenticationTokensFromRefreshAsync(string clientId, string clientSecret,
        string refreshToken, CancellationToken cancellationToken = default)
    {
        return await GetAuthenticationTokensAsync(clientId, clientSecret, null, null,
            null, refreshToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(string clientId, string clientSecret,
        string redirectUrl, string authorizationCode, string codeVerifier, string refreshToken, CancellationToken cancellationToken = default)
    {
        // Client id, client secret and scope are sent with either grant; the grant-specific fields
        // are added below.
        var parameters = new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "client_secret", clientSecret },
            { "scope", SettingsService.Scopes },
        };
        // Exactly one of refreshToken and authorizationCode must be non-null; if both are set, or
        // both are null, the else branch throws.
        if (refreshToken is null && authorizationCode is not null)
        {
            parameters.Add("redirect_uri", redirectUrl);
            parameters.Add("code", authorizationCode);
            // code_verifier is the PKCE verifier paired with the challenge sent when the
            // authorization code was requested.
            parameters.Add("code_verifier", codeVerifier);
            parameters.Add("grant_type", "authorization_code");
        }
        else if (refreshToken is not null && authorizationCode is null)
        {
            parameters.Add("refresh_token", refreshToken);
            parameters.Add("grant_type", "refresh_token");
        }
        else
        {
            throw new InvalidOperationException("office 365 refreshToken and authorizationCode are null");
        }
        
        // The dictionary is sent as an application/x-www-form-urlencoded body, as the token
        // endpoint expects.
        var content = new FormUrlEncodedContent(parameters);
        
        using var httpClient = _httpClientFactory.CreateClient();
        // The login URL is read from a fresh settings snapshot on every call, so a changed setting
        // applies to the next request.
        var response =
            await httpClient.PostAsync($"{_appSettings.GetSnapshot().GetOffice365CalendarLoginUrl()}/common/oauth2/v2.0/token", content,
                cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is used as the message, so callers see the server's error text
            // along with the status code.
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false);
    }
}
