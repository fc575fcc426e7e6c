using System.Net.Http.Json;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GoogleCalendar.Authentication;

/// <summary>
/// Google's token endpoint.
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
        parameters["client_id"] = configuration.ClientId;
        parameters["client_secret"] = configuration.ClientSecret;

        using var httpClient = httpClientFactory.CreateClient();
        var response = await httpClient.PostAsync(appSettings.GetSnapshot().GetGoogleCalendarTokenUrl() + "/token",
            new FormUrlEncodedContent(parameters), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
        }

        return (await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false))!;
    }
}
