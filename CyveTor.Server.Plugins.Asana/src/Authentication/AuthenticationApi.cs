/*
 * Exchanges an OAuth authorization code or a refresh token for Asana tokens. It posts a form to
 * the token endpoint under the configured auth URL and parses the JSON reply. Both public entry
 * points funnel into one private method, which picks the grant type from which arguments are null.
 */
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Asana.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Asana.Authentication;

public class AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
{
	public async Task<AuthenticationTokens?> GetAuthenticationTokensFromAuthorizationCodeAsync(
		string clientId,
		string clientSecret,
		string redirectUrl,
		string authorizationCode,
		CancellationToken cancellationToken = default) =>
		await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, null, cancellationToken)
		.ConfigureAwait(false);

	public Task<AuthenticationTokens?> GetAuthenticationTokensFromRefreshAsync(
			string clientId,
			string clientSecret,
			string refreshToken,
			CancellationToken cancellationToken = default) =>
		GetAuthenticationTokensAsync(clientId, clientSecret, null, null, refreshToken, cancellationToken);

	private async Task<AuthenticationTokens?> GetAuthenticationTokensAsync(
		string clientId,
		string clientSecret,
		string? redirectUrl,
		string? authorizationCode,
		string? refreshToken,
		CancellationToken cancellationToken = default)
	{
		var formUrlEncodedContent = new Dictionary<string, string>
		{
			{ "client_id", clientId },
			{ "client_secret", clientSecret }
		};

		// The authorization_code grant is chosen only when a code is given and no refresh token;
		// every other combination falls into the refresh branch.
		if(refreshToken == null && authorizationCode != null) // Initial authentication
		{
			// redirect_uri must equal the one sent with the authorize request; the null-forgiving
			// operator relies on callers passing it together with a code.
			formUrlEncodedContent.Add("redirect_uri", redirectUrl!);
			formUrlEncodedContent.Add("code", authorizationCode);
			formUrlEncodedContent.Add("grant_type", "authorization_code");
		}
		else // Refresh token
		{
			formUrlEncodedContent.Add("refresh_token", refreshToken!);
			formUrlEncodedContent.Add("grant_type", "refresh_token");
		}

		// The form fields are sent URL-encoded in the request body, the format the token endpoint
		// reads client credentials and grant data from.
		var header = new FormUrlEncodedContent(formUrlEncodedContent);
		var request = new HttpRequestMessage(
			HttpMethod.Post,
			appSettings.GetSnapshot().GetAsanaAuthUrl() + "/-/oauth_token")
		{
			Content = header
		};

		request.Headers.Accept.Add(
			System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));

		var httpClient = httpClientFactory.CreateClient();
		HttpResponseMessage response;
		try
		{
			response = await httpClient.SendAsync(request, cancellationToken)
				.ConfigureAwait(false);

			// A non-success status becomes an HttpRequestException whose message is the response
			// body and whose status code is kept, so callers see the server's own error text.
			if(!response.IsSuccessStatusCode)
			{
				throw new HttpRequestException(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null, response.StatusCode);
			}

			// The result is null when the body is the JSON literal null; callers are left to
			// handle that case.
			return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken)
				.ConfigureAwait(false);
		}
		finally
		{
			httpClient?.Dispose();
		}
	}
}
