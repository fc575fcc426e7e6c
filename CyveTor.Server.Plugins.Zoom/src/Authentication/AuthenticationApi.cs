using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using CyveTor.Server.Plugins.Zoom.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Zoom.Authentication;

/// <summary>
/// Zoom's token endpoint: the client id and secret go in the Basic authorization header.
/// </summary>
public class AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
{
    public Task<AuthenticationTokens> GetAuthenticationTokensFromAuthorizationCodeAsync(Configuration configuration,
        string authorizationCode, CancellationToken cancellationToken = default) =>
        GetAuthenticationTokensAsync(configuration, new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = authorizationCode,
            ["redirect_uri"] = configuration.RedirectUri!,
        }, cancellationToken);

    public Task<AuthenticationTokens> GetAuthenticationTokensFromRefreshAsync(Configuration configuration,
        string refreshToken, CancellationToken cancellationToken = default) =>
        GetAuthenticationTokensAsync(configuration, new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        }, cancellationToken);

    private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(Configuration configuration,
        Dictionary<string, string> parameters, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, appSettings.GetSnapshot().GetZoomAuthUrl() + "/oauth/token")
        {
            Content = new FormUrlEncodedContent(parameters),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.ClientId + ":" + configuration.ClientSecret)));

        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }

        return (await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false))!;
    }
}
