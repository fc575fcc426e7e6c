/*
 * Holds a callback's outcome: optional session, tokens and error message.
 */
namespace CyveTor.Server.Plugins.Zoom.Authentication;

public record CallbackHandlerResult(AuthenticationSession? Session, AuthenticationTokens? Tokens, string? ErrorMessage);
