/*
 * Hooks for the cookie authentication scheme. ValidateAsync checks each cookie principal against
 * the cached user record and signs the user out when the check fails. The two redirect handlers
 * turn login and access-denied challenges into status codes or a redirect, depending on the kind
 * of request.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor
{
    public class CookieValidator
    {
        private readonly UserCache _userCache;

        public CookieValidator(UserCache userCache)
        {
            _userCache = userCache;
        }

        /// <summary>
        /// The principal is rejected when any of these hold: the NameIdentifier or Hash claim is
        /// missing, no cached user has that key, the encrypted claim differs from the stored
        /// CookieSecret, or the user has a LockSecret set. Otherwise the principal is left
        /// untouched and the request proceeds authenticated.
        /// </summary>
        public async Task ValidateAsync(CookieValidatePrincipalContext context)
        {
            var claimsPrincipal = context.Principal;
            var userKeyClaim = claimsPrincipal?.FindFirst(a => a.Type == ClaimTypes.NameIdentifier);
            if (userKeyClaim == null)
            {
                await SignOutAsync(context);
                return;
            }

            var hashClaim = claimsPrincipal?.FindFirst(a => a.Type == ClaimTypes.Hash);
            if (hashClaim == null)
            {
                await SignOutAsync(context);
                return;
            }

            // The claim holds the plain cookie secret; it is encrypted before comparing with the
            // stored value.
            var hash = EncryptionHelper.Encrypt(hashClaim.Value);
            var user = _userCache.GetByUserKey(userKeyClaim.Value);
            if (user == null || user.CookieSecret != hash || user.LockSecret != null)
            {
                await SignOutAsync(context);
            }
        }

        /// <summary>
        /// RejectPrincipal only drops the principal for the current request. The sign-out on the
        /// cookie scheme also clears the cookie, so later requests do not repeat the check with the
        /// same stale cookie.
        /// </summary>
        private async Task SignOutAsync(CookieValidatePrincipalContext context)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
        }

        public async Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            if (context.Request.IsJavascriptRequest())
            {
                context.Response.StatusCode = 401;
                var uri = new System.Uri(context.RedirectUri);
                context.Response.Headers.Append("Location", context.RedirectUri.Replace(uri.Query, ""));
            }
            else if (context.Request.IsApiRequest())
            {
                // API requests get a bare 401 with no Location header.
                context.Response.StatusCode = 401;
            }
            else
            {
                context.Response.Redirect(context.RedirectUri);
            }

            await Task.FromResult(0);
        }

        /// <summary>
        /// Every request kind gets a plain 403 here, never a redirect.
        /// </summary>
        public async Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            context.Response.StatusCode = 403;
            await Task.FromResult(0);
        }
    }
}
