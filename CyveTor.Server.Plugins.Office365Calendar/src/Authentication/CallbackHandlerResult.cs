/*
 * Callback outcome: the found session, tokens on success, or an error message.
 */
namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

public record CallbackHandlerResult(
	AuthenticationSession? Session,
	AuthenticationTokens? Tokens,
	string? ErrorMessage);
