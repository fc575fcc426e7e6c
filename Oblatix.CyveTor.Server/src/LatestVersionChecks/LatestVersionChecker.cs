/*
 * Builds a request to a version service, sends it as a GET, and turns the text in the response
 * into a System.Version that is stored and returned. CheckForLatestVersion chooses the address and
 * appends query parameters describing the running server plus the two server names from the
 * caller. GetVersion sends that URL through the shared request sender and wraps the response.
 */
using System.Net.Http;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Http.HttpRequestSending;
using Oblatix.CyveTor.Shared.Http.ServicesHttpClient;
using Version = System.Version;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.LatestVersionChecks;

/// <summary>
/// Asks the vendor's version service for the newest server version and keeps the last answer in
/// LatestVersion. The setting "automaticVersionCheck.url" replaces the service's address.
/// </summary>
public class LatestVersionChecker
{
    private const string Url = "https://services.cyvetor.com/ServerVersions/Latest";

    private readonly HttpRequestSenderCache _httpRequestSenderCache;
    private readonly GlobalAppSettings _appSettings;

    /// <summary>
    /// Null until a check has run, and set back to null whenever a check gets an empty body.
    /// </summary>
    public Version? LatestVersion { get; private set; }

    public LatestVersionChecker(HttpRequestSenderCache httpRequestSenderCache, GlobalAppSettings appSettings)
    {
        _httpRequestSenderCache = httpRequestSenderCache;
        _appSettings = appSettings;
    }

    public async Task<Version?> CheckForLatestVersion(string coreServer, string reportsServer)
    {
        // A configured address is used only when it is a non-empty string; a missing or empty
        // setting falls back to the built-in constant.
        var url = (_appSettings.GetSnapshot().Get<string?>("automaticVersionCheck.url") is { Length: > 0 } configuredUrl ? configuredUrl : Url) + "?" + QueryStringHelper.CreateQueryString(new System.Collections.Specialized.NameValueCollection()
        {
            { "currentVersion", SystemInfo.Current.ApplicationVersionString },
            { "operatingSystemVersion", System.Environment.OSVersion.Version.ToString() },
            { "platform", SystemInfo.Current.Platform },
            { "dotNetVersions", DotNetVersionFormatter.FormatDotNetVersions(SystemInfo.Current.InstalledDotNetVersions) },
            { "systemCulture", System.Globalization.CultureInfo.CurrentCulture.Name },
            { "coreServer", coreServer },
            { "reportsServer", reportsServer },
            { "runtime", SystemInfo.Current.RuntimeIdentifier },
            { "targetRuntime", SystemInfo.Current.TargetRuntimeIdentifier}
        });

        var result = await GetVersion(url).ConfigureAwait(false);

        // Version's constructor parses text such as "2.1.4" into major 2, minor 1, build 4; text
        // it cannot parse makes it throw, and LatestVersion then keeps its previous value.
        LatestVersion = string.IsNullOrEmpty(result.Resource) ? null : new Version(result.Resource);

        return LatestVersion;
    }

    private async Task<ServerHttpResponse<string>> GetVersion(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);

        request.Headers.Add("Accept", MediaTypes.ApplicationJson);

        // No cancellation token reaches this call, so the request cannot be cancelled once sent.
        using var response = await _httpRequestSenderCache.Get().SendAsync(request, CancellationToken.None).ConfigureAwait(false);

        return new ServerHttpResponse<string>(response);
    }
}
