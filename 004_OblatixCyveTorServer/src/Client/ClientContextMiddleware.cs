/*
 * Reads the Client-Time request header and, when it parses, runs the rest of the pipeline inside a
 * client-context scope holding that time. The header must use the round-trip "o" format under the
 * invariant culture. A missing header is silent and a malformed one logs a warning; either way the
 * request continues without a scope.
 */
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Client;

public class ClientContextMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ClientContextMiddleware> _logger;

    public ClientContextMiddleware(RequestDelegate next, ILogger<ClientContextMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context, IClientContextScopeFactory clientContextScopeFactory)
    {
        var clientTimeHeader = (string?)context.Request.Headers["Client-Time"];
        IDisposable? scope;

        if (DateTimeOffset.TryParseExact(clientTimeHeader, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var clientTime))
        {
            scope = clientContextScopeFactory.Create(new ClientContext(clientTime));
        }
        else
        {
            if (clientTimeHeader != null)
            {
                _logger.LogWarning($"Could not parse Client-Time header: {clientTimeHeader}");
            }

            scope = null;
        }
        
        // A null scope is allowed in using and disposes nothing; a real scope is disposed only
        // after all downstream middleware has finished.
        using (scope)
        {
            await _next(context);
        }
    }
}
