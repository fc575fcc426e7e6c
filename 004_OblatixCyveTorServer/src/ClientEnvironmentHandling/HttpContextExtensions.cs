using System;
using System.Linq;
using System.Net;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ClientEnvironmentHandling;

public static class HttpContextExtensions
{
    private const string CyveTorSystemToken = "CyveTor-Env-";

    /// <summary>
    /// Each header named "CyveTor-Env-X", matched in any case, becomes key X in camel case with
    /// its value URL-decoded.
    /// </summary>
    public static SystemEnvironment GetClientEnvironment(this HttpContext context)
    {
        SystemEnvironment environment = new();

        context.Request.Headers.Where(a => a.Key.StartsWith(CyveTorSystemToken, StringComparison.OrdinalIgnoreCase))
            .Each(a => environment[a.Key.Substring(CyveTorSystemToken.Length).ToCamelCase()] = WebUtility.UrlDecode(a.Value));

        // Null when the remote address is unknown.
        environment.DeviceAddress = context.Connection.RemoteIpAddress?.ToString();
        
        return environment;
    }
}
