/*
 * Token credentials that also carry the token lifetime in seconds.
 */
namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

public record JiraCredentials(string AccessToken, string RefreshToken, string CloudId, int ExpiresInSeconds) {
    /// <summary>
    /// The DTO has no cloud id, so the caller passes one in, and ExpiresIn becomes
    /// ExpiresInSeconds.
    /// </summary>
    public static JiraCredentials CreateFromDto(JiraCredentialsDto dto, string cloudId) =>
        new JiraCredentials(dto.AccessToken, dto.RefreshToken, cloudId, dto.ExpiresIn);
}
