/*
 * Deserialization target for a token response, mapping snake_case JSON fields to properties
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

public record JiraCredentialsDto(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);
