/*
 * Sets up authorization, authentication and data protection for the server. The default
 * authorization policy accepts a user authenticated by either the bearer-token scheme or the
 * cookie scheme, while cookies stay the default for authenticating and challenging. Cookie events
 * go to a CookieValidator resolved from the Autofac container. The module below registers that
 * validator as a single instance, together with the file-system key repository used by data
 * protection. The container must therefore be built with that module before
 * AddCyveTorAuthentication runs.
 */
#nullable enable
using Autofac;
using Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public static class CyveTorAuthenticationConfigurationExtensions
{
    public static void AddCyveTorAuthentication(this IServiceCollection services, IContainer container)
    {
        services.AddAuthorization(options =>
        {
            options.AddPolicy("IsNotCloud", policy =>
            {
                // The assertion ignores its context and returns true, so this policy admits any
                // request that reaches it.
                policy.RequireAssertion(_ => true);
            });

            var authorizationPolicyBuilder = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder();
            authorizationPolicyBuilder.AuthenticationSchemes.Add(ServerAuthenticationSchemes.OAuth);
            authorizationPolicyBuilder.AuthenticationSchemes.Add(ServerAuthenticationSchemes.Cookies);
            authorizationPolicyBuilder.RequireAuthenticatedUser();
            // Endpoints that require authorization without naming a policy use this one, so both
            // API bearer tokens and browser cookies are tried before a request is rejected.
            options.DefaultPolicy = authorizationPolicyBuilder.Build();
        });

        services
            .AddAuthentication(options =>
             {
                 options.DefaultScheme = ServerAuthenticationSchemes.Cookies;
                 options.DefaultAuthenticateScheme = ServerAuthenticationSchemes.Cookies;
                 options.DefaultChallengeScheme = ServerAuthenticationSchemes.Cookies;
             })
            .AddCookie(options =>
             {
                 // Resolved inside the configure callback, so the validator instance comes from
                 // the Autofac container rather than the ASP.NET service collection.
                 var cookieValidator = container.Resolve<CookieValidator>();
                 options.LoginPath = "/authentication/login";
                 options.Events = new CookieAuthenticationEvents
                 {
                     OnValidatePrincipal = cookieValidator.ValidateAsync,
                     OnRedirectToLogin = cookieValidator.RedirectToLoginAsync,
                     OnRedirectToAccessDenied = cookieValidator.RedirectToAccessDeniedAsync
                 };
                 options.SlidingExpiration = true;
             })
            .AddRopcgAuthentication(_ =>
             {
             });

        services.AddCyveTorDataProtection(container);
    }
}

public class CyveTorAuthenticationModule : Module
{
    /// <inheritdoc/>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<CookieValidator>().SingleInstance();
        builder.RegisterType<FileSystemEncryptedXmlRepository>().SingleInstance();
    }
}
