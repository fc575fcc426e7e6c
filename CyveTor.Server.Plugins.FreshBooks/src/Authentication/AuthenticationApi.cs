/*
 * Gets credentials from the FreshBooks OAuth token endpoint, either by exchanging an authorization
 * code or by presenting a refresh token. Both public methods go through one private method. It
 * picks the request body, posts it as JSON to the configured API URL plus "/auth/oauth/token", and
 * deserializes the reply into credentials. A non-success HTTP status becomes an exception that
 * carries the response body.
 */
using CyveTor.Server.Plugins.FreshBooks.Authentication.Models;
using System.Net.Http.Json;
using System.Text.Json;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication
{
    public class AuthenticationApi
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly GlobalAppSettings _appSettings;

        public AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
        {
            _httpClientFactory = httpClientFactory;
            _appSettings = appSettings;
        }

        public Task<FreshBooksCredentials?> GetAuthenticationTokensFromAuthorizationCodeAsync(
            string clientId, string clientSecret, string redirectUrl, string authorizationCode,
            CancellationToken cancellationToken = default) =>
            GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, null, cancellationToken);

        public Task<FreshBooksCredentials?> GetAuthenticationTokensFromRefreshAsync(
            string clientId, string clientSecret, string refreshToken, 
            CancellationToken cancellationToken = default) =>
            GetAuthenticationTokensAsync(clientId, clientSecret, null, null, refreshToken, cancellationToken);

        private async Task<FreshBooksCredentials?> GetAuthenticationTokensAsync(
            string clientId, string clientSecret, string? redirectUrl, string? authorizationCode, string? refreshToken,
            CancellationToken cancellationToken = default)
        {
            HttpContent content;
            // The code-exchange body is used only when a code is given and no refresh token is.
            // Every other combination, including both being null, falls to the refresh-token body.
            if (refreshToken is null && authorizationCode is not null)
            {
                content = JsonContent.Create(new GetAccessTokenFromCodeRequest(clientId, clientSecret, redirectUrl, authorizationCode));
            }
            else
            {
                content = JsonContent.Create(new GetAccessTokenFromRefreshTokenRequest(clientId, clientSecret, refreshToken));
            }

            // The base URL is read from the settings snapshot on each call, and the token path is
            // appended by plain string concatenation.
            var request = new HttpRequestMessage(HttpMethod.Post, _appSettings.GetSnapshot().GetFreshBooksApiUrl() + "/auth/oauth/token")
            {
                Content = content
            };

            var responseJson = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // A JSON null body gives a null DTO and so a null result rather than an exception.
            // Malformed JSON throws from the deserializer instead.
            var dto = JsonSerializer.Deserialize<FreshBooksCredentialsDto>(responseJson);

            if (dto is null)
            {
                return null;
            }

            return FreshBooksCredentials.CreateFromDto(dto);
        }

        private async Task<string> SendRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var httpClient = _httpClientFactory.CreateClient();

            var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // The body is read before the status check so the server's error text can become the
            // exception message, alongside the status code.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(json, null, response.StatusCode);
            }

            return json;
        }
    }
}
