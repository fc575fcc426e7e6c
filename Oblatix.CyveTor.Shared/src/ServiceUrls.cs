using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// The addresses of the outside services, read from the settings ("services.*Url") of the
/// program's settings; by default they point at stand-ins on this machine.
/// </summary>
public static class ServiceUrls
{
    public const string DefaultErrorReportService = "http://127.0.0.1:8091/errorReports";

    /// <summary>
    /// The settings the addresses are read from (the program's, set by
    /// <see cref="GlobalAppSettings.Create()"/>).
    /// </summary>
    public static GlobalAppSettings? Settings { get; set; }

    /// <summary>"services.errorReportServiceUrl", without a trailing slash.</summary>
    public static string ErrorReportService => Get("services.errorReportServiceUrl", DefaultErrorReportService);

    private static string Get(string key, string defaultUrl) =>
        (Settings?.GetSnapshotForGlobalScope().Get<string?>(key) is { Length: > 0 } url ? url : defaultUrl).TrimEnd('/');
}
