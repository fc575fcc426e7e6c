/*
 * Options for the bearer-token scheme; they add nothing to the base scheme options.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgAuthenticationOptions : AuthenticationSchemeOptions
{
}
