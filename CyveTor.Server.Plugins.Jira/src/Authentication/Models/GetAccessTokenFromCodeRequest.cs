/*
 * Request record for exchanging an authorization code for tokens, with grant_type defaulting to
 * authorization_code.
 */
namespace CyveTor.Server.Plugins.Jira.Authentication.Models;

public record GetAccessTokenFromCodeRequest(string client_id, string client_secret, string redirect_uri, string code)
{
    public string grant_type { get; init; } = "authorization_code";
}
