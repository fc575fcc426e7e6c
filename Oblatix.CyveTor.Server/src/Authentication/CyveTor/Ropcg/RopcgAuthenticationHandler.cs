/*
 * Authenticates API requests that carry an Authorization: Bearer token. The token is encrypted
 * with EncryptionHelper and looked up in the UserCache. A user who is found and has no LockSecret
 * gets a ticket with name and user-key claims under the OAuth scheme. Requests that are not API
 * requests get NoResult, so other schemes can handle them.
 */
#nullable enable
using System.Security.Claims;
using System.Text.Encodings.Web;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
{
    private readonly UserCache _userCache;

    public RopcgAuthenticationHandler(
        UserCache userCache,
        IOptionsMonitor<RopcgAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder) : base(options, logger, encoder)
    {
        _userCache = userCache;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if(!ApiHelper.IsApiRequest(Request))
        {
            return AuthenticateResult.NoResult();
        }

        var authorization = (string?)Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Authorization];

        // Added before the header checks, so failed API authentications also advertise Bearer;
        // RopcgResponseMiddleware looks for exactly this header value on 401 responses.
        Response.Headers.Append("WWW-Authenticate", "Bearer");

        if(string.IsNullOrEmpty(authorization))
        {
            return AuthenticateResult.Fail("Authorization header is not present.");
        }

        // The prefix check ignores case, so 'bearer abc' is accepted; the token is whatever
        // follows the seven-character prefix, trimmed.
        if(!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.Fail("Invalid authorization header.");
        }

        var token = authorization.Substring("Bearer ".Length).Trim();

        if(string.IsNullOrEmpty(token))
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        var ticket = await CreateTicketAsync(token);

        if(ticket == null)
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        return AuthenticateResult.Success(ticket);
    }

    /// <summary>
    /// Creates an <see cref="AuthenticationTicket" /> from the specified token.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <returns>An instance of <see cref="AuthenticationTicket" />.</returns>
    protected virtual async Task<AuthenticationTicket?> CreateTicketAsync(
        string token)
    {
        if(string.IsNullOrEmpty(token))
        {
            return null;
        }

        // The cache is keyed by the encrypted form of the token, so the plain value is encrypted
        // before the lookup.
        var encryptedToken = EncryptionHelper.Encrypt(token);
        var user = _userCache.GetByAccessToken(encryptedToken);

        if(user == null)
        {
            return null;
        }

        // A user with a LockSecret set is refused even when the token matches.
        if(user.LockSecret != null)
        {
            return null;
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.Name),
            new(ClaimTypes.NameIdentifier, user.UserKey)
        };

        var claimsIdentity = new ClaimsIdentity(claims, "Token");

        var ticket = new AuthenticationTicket(
            new ClaimsPrincipal(claimsIdentity),
            new AuthenticationProperties
            {
                IsPersistent = false,
                AllowRefresh = false
            },
            ServerAuthenticationSchemes.OAuth);

        return await Task.FromResult(ticket);
    }
}
