/*
 * Adds a bearer-token authentication scheme under the OAuth scheme name and implements its
 * handler. For API requests, the handler reads the Authorization header, strips the Bearer prefix,
 * passes the token through FromBase64 and looks the result up in the user cache. A found, unlocked
 * user becomes a principal with name and user-key claims. Non-API requests get NoResult, so the
 * scheme stays silent for them.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Oblatix.CyveTor.Server.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public static class RopcgAuthentication
    {
        public static AuthenticationBuilder AddRopcgAuthentication(
            this AuthenticationBuilder builder, Action<RopcgAuthenticationOptions> configureOptions)
        {
            return builder.AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(
                    ServerAuthenticationSchemes.OAuth, configureOptions);
        }
    }

    public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
    {
        private readonly UserCache _userCache;

        public RopcgAuthenticationHandler(
            UserCache userCache,
            IOptionsMonitor<RopcgAuthenticationOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder)
            : base(options, logger, encoder)
        {
            _userCache = userCache;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.IsApiRequest())
            {
                return AuthenticateResult.NoResult();
            }

            string authorization = Request.Headers[HeaderNames.Authorization];
            // The header is appended before any check, so every API request reaching this point
            // carries it, successful ones included. RopcgResponseMiddleware looks for exactly this
            // value, but acts only on a 401.
            Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
            if (string.IsNullOrEmpty(authorization))
            {
                return AuthenticateResult.Fail("Authorization header is not present.");
            }

            // The prefix match ignores case, so "bearer abc" passes while "Basic xyz" fails.
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return AuthenticateResult.Fail("Invalid authorization header.");
            }

            // Surrounding spaces are trimmed, so "Bearer   abc " yields "abc". A header of just
            // "Bearer " yields an empty token and fails.
            var token = authorization.Substring("Bearer ".Length).Trim();
            if (string.IsNullOrEmpty(token))
            {
                return AuthenticateResult.Fail("Invalid token.");
            }

            var ticket = await CreateTicketAsync(token);
            if (ticket == null)
            {
                return AuthenticateResult.Fail("Invalid token.");
            }

            return AuthenticateResult.Success(ticket);
        }

        /// <summary>
        /// Returns null for every rejection, and HandleAuthenticateAsync maps that null to a failed
        /// result. The method is virtual, so a subclass can change how a token becomes a ticket.
        /// </summary>
        protected virtual async Task<AuthenticationTicket> CreateTicketAsync(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // RopcgMiddleware issues tokens as user.Token through ToBase64, so FromBase64 here
            // reverses that form before the cache lookup.
            var hash = token.FromBase64();
            var user = _userCache.GetByAccessToken(hash);
            if (user == null)
            {
                return null;
            }

            // A locked user is rejected exactly like an unknown token.
            if (user.LockSecret != null)
            {
                return null;
            }

            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, user.Name),
                new Claim(ClaimTypes.NameIdentifier, user.UserKey)
            };

            var claimsIdentity = new ClaimsIdentity(claims, "Token");
            // The ticket is built fresh on each request and is neither persistent nor refreshable.
            // Nothing is stored between requests.
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(claimsIdentity),
                new AuthenticationProperties { IsPersistent = false, AllowRefresh = false }, ServerAuthenticationSchemes.OAuth);

            return await Task.FromResult(ticket);
        }
    }
}
