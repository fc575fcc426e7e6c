/*
 * Outcome of an OAuth callback: its session, tokens or error text.
 */
namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

public record CallbackHandlerResult(AuthenticationSession? Session, JiraCredentials? Tokens, string? ErrorMessage);
