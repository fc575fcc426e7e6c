/*
 * Exchanges Jira OAuth grants for credentials over HTTP. Both public methods call one private
 * routine. It posts either an authorization-code body or a refresh-token body to the auth URL's
 * /oauth/token endpoint and deserializes the token response. It then uses the new access token to
 * fetch the cloud id from the API URL's accessible-resources endpoint. Every request goes through
 * one sender, which turns a non-success status into an HttpRequestException carrying the response
 * body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CyveTor.Server.Plugins.Jira.Authentication.Models;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.Jira.Authentication;

public class AuthenticationApi
{
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly GlobalAppSettings _appSettings;

	public AuthenticationApi(IHttpClientFactory httpClientFactory, GlobalAppSettings appSettings)
	{
		_httpClientFactory = httpClientFactory;
		_appSettings = appSettings;
	}

	/// <summary>
	/// Passes no refresh token, so the private routine builds the authorization-code body.
	/// </summary>
	public async Task<JiraCredentials?> GetAuthenticationTokensFromAuthorizationCodeAsync(
		string clientId,
		string clientSecret,
		string redirectUrl,
		string authorizationCode,
		CancellationToken cancellationToken = default
	)
	{
		return await GetAuthenticationTokensAsync(
			clientId,
			clientSecret,
			redirectUrl,
			authorizationCode,
			refreshToken: null,
			cancellationToken
		)
		.ConfigureAwait(false);
	}

	/// <summary>
	/// Passes no redirect URL or code, so the private routine builds the refresh-token body.
	/// </summary>
	public async Task<JiraCredentials?> GetAuthenticationTokensFromRefreshAsync(
		string clientId,
		string clientSecret,
		string refreshToken,
		CancellationToken cancellationToken = default
	)
	{
		return await GetAuthenticationTokensAsync(
			clientId,
			clientSecret,
			redirectUrl: null,
			authorizationCode: null,
			refreshToken,
			cancellationToken
		)
		.ConfigureAwait(false);
	}

	private async Task<JiraCredentials?> GetAuthenticationTokensAsync(
		string clientId,
		string clientSecret,
		string? redirectUrl,
		string? authorizationCode,
		string? refreshToken,
		CancellationToken cancellationToken = default
	)
	{
		// The code body is used only when a code is given and no refresh token is; every other
		// mix, including both null, falls to the refresh body.
		HttpContent content = refreshToken == null && authorizationCode != null
			? JsonContent.Create(new GetAccessTokenFromCodeRequest(clientId, clientSecret, redirectUrl, authorizationCode))
			: JsonContent.Create(new GetAccessTokenFromRefreshTokenRequest(clientId, clientSecret, refreshToken));

		HttpRequestMessage request = new(HttpMethod.Post, _appSettings.GetSnapshot().GetJiraAuthUrl() + "/oauth/token")
		{
			Content = content,
		};

		string json = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
		JiraCredentialsDto? credentialsDto = JsonSerializer.Deserialize<JiraCredentialsDto>(json);
		if (credentialsDto == null)
		{
			return null;
		}

		// Refresh tokens always done using the same refresh token and same client info, so there's no need to update it in cache
		if (credentialsDto.RefreshToken == null)
		{
			// When the response carries no refresh token, the one that was sent is kept; on the
			// code path that value is null.
			credentialsDto = credentialsDto with { RefreshToken = refreshToken };
		}

		// The cloud id needs a second call authorized with the access token just issued, and a
		// missing id ends in an exception, not a null result.
		string? cloudId = await GetCloudIdAsync(credentialsDto.AccessToken, cancellationToken);
		if (cloudId == null)
		{
			throw new ArgumentNullException(nameof(clientId));
		}

		return JiraCredentials.CreateFromDto(credentialsDto, cloudId);
	}

	private async Task<string?> GetCloudIdAsync(string accessToken, CancellationToken cancellationToken)
	{
		HttpRequestMessage request = new(HttpMethod.Get, _appSettings.GetSnapshot().GetJiraApiUrl() + "/oauth/token/accessible-resources");
		request.Headers.Authorization = new("Bearer", accessToken);

		string json = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
		JsonElement[]? accessibleResources = JsonSerializer.Deserialize<JsonElement[]>(json);
		// Only the first accessible resource is used, and its id property is read as a string.
		string? cloudId = accessibleResources?[0].GetProperty("id").ToString();
		return cloudId;
	}

	private async Task<string> SendRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		using HttpClient httpClient = _httpClientFactory.CreateClient();
		// The body is read before the status is checked so that it can become the exception
		// message, with the status code attached.
		HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
		string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			throw new HttpRequestException(body, inner: null, statusCode: response.StatusCode);
		}

		return body;
	}
}
