using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Who runs the setup wizard: the administrator who started it on this machine. Requests from this
/// machine (or from anywhere when setup was started with -publicurl, so that it answers on every
/// address) are signed in as that administrator, with the Admin role that the wizard's pages
/// require; other requests stay anonymous.
/// </summary>
public class SetupAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    SetupStartupArguments setupStartupArguments)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Setup";
    public const string AdminRole = "Admin";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var remoteAddress = Context.Connection.RemoteIpAddress;
        var isLocal = remoteAddress == null || IPAddress.IsLoopback(remoteAddress);
        if (!isLocal && !setupStartupArguments.PublicUrl)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, Environment.UserName), new Claim(ClaimTypes.Role, AdminRole)],
            SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}

/// <summary>
/// The setup command's switch that the wizard's sign-in reads.
/// </summary>
public record SetupStartupArguments(bool PublicUrl);
