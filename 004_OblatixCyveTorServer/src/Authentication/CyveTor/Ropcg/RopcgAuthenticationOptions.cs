/*
 * Options for the bearer-token scheme; it adds nothing beyond the base scheme options.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgAuthenticationOptions : AuthenticationSchemeOptions
    {
    }
}
