/*
 * ASP.NET Core middleware that uses a RequestMatcher to decide whether each request and its
 * response are logged. The matcher is built from the "diagnostics.requestLogging" settings on the
 * first Invoke. OnAppSettingsChanged rebuilds it only when those settings change. Sensitive
 * headers are masked, and an incoming X-Request-ID is echoed onto the response.
 */
namespace Oblatix.CyveTor.Server.Logging;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Shared;
using Shared.AppSettings;
using Shared.Json;
using static Shared.AppSettings.GlobalAppSettingsSnapshotExtensions;

public class RequestLoggingMiddleware
{
    /// <summary>
    /// FormatHeader compares these names case-insensitively and replaces a match's values with
    /// "***", so credentials and cookies stay out of the log.
    /// </summary>
    private static readonly string[] SensitiveHeaders = ["Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie"];

    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<RequestLoggingMiddleware> _logger;
    private readonly ILogger<RequestMatcher> _requestMatcherLogger;
    private readonly object _requestMatcherInitializationLock = new();
    /// <summary>
    /// Null until the first Invoke; OnAppSettingsChanged swaps in a whole new instance, and Invoke
    /// reads whichever one is current.
    /// </summary>
    private RequestMatcher? _requestMatcher;
    private RequestLoggingSettings _requestLoggingSettings = RequestLoggingSettings.Default;

    public RequestLoggingMiddleware(
        RequestDelegate next,
        GlobalAppSettings appSettings,
        ILogger<RequestLoggingMiddleware> logger,
        ILogger<RequestMatcher> requestMatcherLogger)
    {
        _next = next;
        _appSettings = appSettings;
        _logger = logger;
        _requestMatcherLogger = requestMatcherLogger;
    }

    public async Task Invoke(HttpContext context)
    {
        // This check takes no lock; InitializeRequestMatcher checks again under the lock, so
        // concurrent first requests build the matcher only once.
        if (_requestMatcher == null)
        {
            InitializeRequestMatcher();
        }

        // Decided once per request, so the request and response entries are written together or
        // not at all. If settings loading failed and left the matcher null, nothing is logged.
        var shouldLogRequest = _requestMatcher?.IsMatch(context) ?? false;

        try
        {
            if (shouldLogRequest)
            {
                _logger.Log(
                    LogLevel.Information,
                    """
                    Received HttpRequest [{requestId}] from {remoteAddress} using connection {connectionId}: {requestMethod} {requestUrl} {headers}
                    """,
                    Activity.Current?.Id,
                    context.Connection.RemoteIpAddress,
                    context.Connection.Id,
                    context.Request.Method,
                    context.Request.GetDisplayUrl(),
                    context.Request.Headers.Select(h => FormatHeader(h)));
            }

            // Response headers can't be changed once the response has started, hence the
            // HasStarted check.
            if (context.Request.Headers.TryGetValue("X-Request-ID", out var requestId) && !context.Response.HasStarted)
            {
                context.Response.Headers.Append("X-Request-ID", requestId);
            }

            await _next(context);
        }
        finally
        {
            // Runs even when later middleware throws, logging whatever status code the response
            // holds at that point.
            if (shouldLogRequest)
            {
                _logger.Log(
                    LogLevel.Information,
                    """
                    Sending HttpResponse [{requestId}] for {authenticated} user {username}: {statusCode} {statusCodeName} {headers}
                    """,
                    Activity.Current?.Id,
                    context.User.Identity == null ? "" : context.User.Identity.IsAuthenticated ? "authenticated" : "unauthenticated",
                    TryGetUserIdentityName(context),
                    context.Response.StatusCode,
                    Enum.IsDefined(typeof(HttpStatusCode), context.Response.StatusCode)
                        ? (HttpStatusCode?)context.Response.StatusCode
                        : null,
                    context.Response.Headers.Select(h => FormatHeader(h)));
            }
        }
    }

    private static string FormatHeader(KeyValuePair<string, StringValues> header)
    {
        // For example, an "authorization" header logs as [authorization, ***], while any other
        // header logs its real values.
        return SensitiveHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase)
            ? new KeyValuePair<string, string>(header.Key, "***").ToString()
            : header.ToString();
    }

    private string? TryGetUserIdentityName(HttpContext context)
    {
        try
        {
            return context.User.Identity?.Name;
        }
        catch (Exception e)
        {
            // Reading the name can throw; the error is logged and null returned so response
            // logging still completes.
            _logger.LogError(e, "Error getting user identity name");
            return null;
        }
    }

    private void InitializeRequestMatcher()
    {
        lock (_requestMatcherInitializationLock)
        {
            if (_requestMatcher != null)
            {
                return;
            }

            // Settings are applied before subscribing, so the matcher exists from the first
            // request on unless applying them failed.
            OnAppSettingsChanged(_appSettings.GetSnapshot());

            _appSettings.Subscribe(OnAppSettingsChanged);
        }
    }

    public void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        try
        {
            var loggingSettings =
                appSettingsSnapshot.Get<RequestLoggingSettings>(
                    "diagnostics.requestLogging") ?? RequestLoggingSettings.Default;

            // A null matcher forces a build even when the settings equal the initial Default;
            // identical settings from a later notification keep the current matcher.
            if (_requestMatcher == null || !_requestLoggingSettings.AreEqualTo(loggingSettings))
            {
                // The debug check is passed as a delegate, so the matcher can query the logger's
                // current level rather than a captured value.
                _requestMatcher = RequestMatcher.Create(
                    () => _logger.IsEnabled(LogLevel.Debug),
                    loggingSettings,
                    _requestMatcherLogger);

                _requestLoggingSettings = loggingSettings;

                _logger.LogInformation(
                    "Request logging settings changed to {requestLoggingSettings}",
                    loggingSettings.ToDotNetJson());
            }
        }
        catch (Exception e)
        {
            // The exception is swallowed, and the previous matcher and settings stay in effect.
            _logger.LogError(e, "Error getting request logging settings");
        }
    }
}
