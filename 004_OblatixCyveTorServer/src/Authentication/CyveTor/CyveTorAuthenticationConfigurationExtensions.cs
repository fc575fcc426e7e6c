/*
 * Registers authorization and authentication for the server. The default policy accepts a user
 * authenticated by either the token (OAuth) scheme or the cookie scheme. Cookie authentication is
 * wired to CookieValidator's events, and the token scheme is added through AddRopcgAuthentication.
 * The passed container must be able to resolve CookieValidator, because the resolve happens inside
 * the cookie options callback when those options are built.
 */
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Oblatix.CyveTor.Shared.Users.Caching;
using Oblatix.CyveTor.Server.AccessProtection;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor
{
    public static class CyveTorAuthenticationConfigurationExtensions
    {
        public static void AddCyveTorAuthentication(this IServiceCollection services, IContainer container)
        {
            services.AddAuthorization(a =>
            {
                // The assertion returns true for every context, so this policy places no condition
                // on the caller.
                a.AddPolicy("IsNotCloud", d => d.RequireAssertion(c => true));
                var oauthOrCookiesAuthenticatedPolicy = new AuthorizationPolicyBuilder();
                oauthOrCookiesAuthenticatedPolicy.AuthenticationSchemes.Add(ServerAuthenticationSchemes.OAuth);
                oauthOrCookiesAuthenticatedPolicy.AuthenticationSchemes.Add(ServerAuthenticationSchemes.Cookies);
                oauthOrCookiesAuthenticatedPolicy.RequireAuthenticatedUser();
                // This becomes the policy for [Authorize] without a named policy. Both schemes are
                // authenticated and their identities merged, so either a valid cookie or a valid
                // bearer token satisfies RequireAuthenticatedUser.
                a.DefaultPolicy = oauthOrCookiesAuthenticatedPolicy.Build();
            });

            services
                .AddAuthentication(a =>
                {
                    // With cookies as the challenge scheme, an unauthenticated request is
                    // challenged through RedirectToLoginAsync.
                    a.DefaultScheme = ServerAuthenticationSchemes.Cookies;
                    a.DefaultAuthenticateScheme = ServerAuthenticationSchemes.Cookies;
                    a.DefaultChallengeScheme = ServerAuthenticationSchemes.Cookies;
                })
                .AddCookie(a =>
                {
                    var validator = container.Resolve<CookieValidator>();
                    a.LoginPath = "/authentication/login";
                    a.Events = new CookieAuthenticationEvents()
                    {
                        OnValidatePrincipal = validator.ValidateAsync,
                        OnRedirectToLogin = validator.RedirectToLoginAsync,
                        OnRedirectToAccessDenied = validator.RedirectToAccessDeniedAsync
                    };

                    // The cookie is reissued with a fresh expiry when a request arrives after more
                    // than half its lifetime has passed.
                    a.SlidingExpiration = true;
                })
                .AddRopcgAuthentication(a =>
                {
                });

            services.AddAuthenticationProtection(container);
        }
    }
}
