/*
 * Adds application and environment headers to every response, plus server version headers for API
 * version 2 requests, then passes control on. The header values are cached in fields of the
 * middleware instance and rebuilt when SystemInfo.Current is replaced by another object.
 */
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ServerVersioning;

public class AddServerVersionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _globalAppSettings;
    private SystemInfo? _currentSystemInfo;
    private string? _environmentId;
    private string? _application;

    public AddServerVersionMiddleware(RequestDelegate next, GlobalAppSettings globalAppSettings)
    {
        _next = next;
        _globalAppSettings = globalAppSettings;
    }

    public async Task Invoke(HttpContext context, IWebRequest request)
    {
        // Reference comparison detects a new SystemInfo instance and drops both cached strings so
        // they are rebuilt from it.
        if (!ReferenceEquals(_currentSystemInfo, SystemInfo.Current))
        {
            _currentSystemInfo = SystemInfo.Current;
            _application = null;
            _environmentId = null;
        }

        // ??= recomputes while the ID is null, so a missing environment ID is retried on every
        // request and its header is left out meanwhile.
        _environmentId ??= _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        _application ??= $"{SystemInfo.Current.ApplicationName};{SystemInfo.Current.ApplicationVersion}";

        context.Response.Headers.Append("CyveTor-Env-Application", _application);
        if (_environmentId != null)
        {
            context.Response.Headers.Append("CyveTor-Env-EnvironmentId", _environmentId);
        }

        if (request.ApiVersion == ApiVersions.V2)
        {
            context.Response.Headers["CyveTor-Server-Version"] = SystemInfo.Current.ApplicationVersionString;
            context.Response.Headers["Server-Version"] = SystemInfo.Current.ApplicationVersionString;
        }

        await _next.Invoke(context);
    }
}
