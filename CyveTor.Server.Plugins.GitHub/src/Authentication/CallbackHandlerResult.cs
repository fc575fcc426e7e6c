/*
 * Callback outcome: session, tokens or an error message, each optional.
 */
namespace CyveTor.Server.Plugins.GitHub.Authentication;

public record CallbackHandlerResult(AuthenticationSession? Session, AuthenticationTokens? Tokens, string? ErrorMessage)
{
}
