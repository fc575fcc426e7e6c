/*
 * Alternative setup that registers an IsNotCloud policy, whose assertion always returns true, and
 * makes "Windows" the default authentication scheme. This method adds no handler for that scheme.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Authentication.Windows
{
    public static class WindowsAuthenticationConfigurationExtensions
    {
        public static void AddWindowsAuthentication(this IServiceCollection services)
        {
            services.AddAuthorization(a =>
            {
                a.AddPolicy("IsNotCloud", d => d.RequireAssertion(c => true));
            });

            services.AddAuthentication("Windows");
        }

    }
}
