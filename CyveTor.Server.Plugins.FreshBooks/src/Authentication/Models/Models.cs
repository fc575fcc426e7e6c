/*
 * Result and credential records for the authorization flow: a callback result carries either
 * tokens or an error message, and token DTOs are mapped into FreshBooksCredentials.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Authentication.Models;

public record CallbackHandlerResult(AuthenticationSession Session, FreshBooksCredentials Tokens, string ErrorMessage);

public record Credentials(string AccessToken, string RefreshToken);

public record FreshBooksCredentials(string AccessToken, string RefreshToken, int ExpiresInSeconds)
{
    /// <summary>
    /// Copies fields straight across; the DTO's ExpiresIn becomes ExpiresInSeconds.
    /// </summary>
    public static FreshBooksCredentials CreateFromDto(FreshBooksCredentialsDto dto)
    {
        return new FreshBooksCredentials(dto.AccessToken, dto.RefreshToken, dto.ExpiresIn);
    }
}
