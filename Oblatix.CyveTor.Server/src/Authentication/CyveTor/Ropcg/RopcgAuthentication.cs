/*
 * Registers RopcgAuthenticationHandler under the OAuth scheme name, so the bearer scheme listed in
 * the default policy resolves to this handler.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public static class RopcgAuthentication
{
    public static AuthenticationBuilder AddRopcgAuthentication(
        this AuthenticationBuilder builder,
        Action<RopcgAuthenticationOptions> configureOptions)
    {
        return builder.AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(
            ServerAuthenticationSchemes.OAuth,
            configureOptions);
    }
}
