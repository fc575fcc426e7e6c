/*
 * Exchanges either an OAuth authorization code or a refresh token for Harvest credentials. It does
 * this by POSTing JSON to the token endpoint under the configured auth URL. Both public entry
 * points go through one private builder, which picks the request shape. A shared sender then
 * creates a client and returns the response body, throwing on non-success status codes. The body
 * is deserialized into a DTO and converted into credentials.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Harvest.Settings;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

public class AuthenticationApi
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GlobalAppSettings _appSettings;

    public AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
    {
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings;
    }

    public Task<HarvestCredentials?> GetAuthenticationTokensFromAuthorizationCodeAsync(
        string clientId,
        string clientSecret,
        string redirectUrl,
        string authorizationCode,
        CancellationToken cancellationToken = default)
    {
        var getTokensResult = GetAuthenticationTokensAsync(
            clientId,
            clientSecret,
            redirectUrl: redirectUrl,
            authorizationCode: authorizationCode,
            refreshToken: null,
            cancellationToken: cancellationToken
        );

        return getTokensResult;
    }

    public Task<HarvestCredentials?> GetAuthenticationTokensFromRefreshAsync(
        string clientId,
        string clientSecret,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        var getTokensResult = GetAuthenticationTokensAsync(
            clientId,
            clientSecret,
            redirectUrl: null,
            authorizationCode: null,
            refreshToken: refreshToken,
            cancellationToken: cancellationToken
        );

        return getTokensResult;
    }

    private async Task<HarvestCredentials?> GetAuthenticationTokensAsync(
        string clientId,
        string clientSecret,
        string? redirectUrl,
        string? authorizationCode,
        string? refreshToken,
        CancellationToken cancellationToken = default)
    {
        JsonContent requestContent;
        // The code-exchange request is built only when there is no refresh token and a code is
        // present. Every other combination falls through to the refresh-token request.
        if (refreshToken is null && authorizationCode is not null)
        {
            requestContent = JsonContent.Create(new GetAccessTokenFromCodeRequest(clientId, clientSecret, redirectUrl!, authorizationCode!));
        }
        else
        {
            requestContent = JsonContent.Create(new GetAccessTokenFromRefreshTokenRequest(clientId, clientSecret, refreshToken!));
        }
        // The auth base URL is read from a fresh settings snapshot on every call, so setting
        // changes apply without reconstructing this class.
        var request = new HttpRequestMessage(HttpMethod.Post, _appSettings.GetSnapshot().GetHarvestAuthUrl() + "/api/v2/oauth2/token")
        {
            Content = requestContent
        };

        var requestResult = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);

        // A JSON body of literal null deserializes to null, which is passed back to callers as a
        // null result rather than an exception.
        var credentialsDto = JsonSerializer.Deserialize<HarvestCredentialsDto>(requestResult);
        if (credentialsDto is null)
        {
            return null;
        }

        return HarvestCredentials.CreateFromDto(credentialsDto);
    }

    private async Task<string> SendRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();

        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // The body is read before the status check so that on failure the server's response text
        // becomes the exception message, with the status code attached.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(json, null, response.StatusCode);
        }

        return json;
    }
}
