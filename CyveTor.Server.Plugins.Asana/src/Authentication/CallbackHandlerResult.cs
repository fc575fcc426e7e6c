/*
 * Carries a callback's session, tokens and error text; callers null-check each one.
 */
namespace CyveTor.Server.Plugins.Asana.Authentication;

public record CallbackHandlerResult(AuthenticationSession Session, AuthenticationTokens Tokens, string ErrorMessage);
