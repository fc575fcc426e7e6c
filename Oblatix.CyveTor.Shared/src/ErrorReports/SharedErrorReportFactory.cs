using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Shared.ErrorReports;

public static class SharedErrorReportFactory
{
    /// <summary>
    /// A report of the error, stamped with the current time and this system's description.
    /// </summary>
    public static ErrorReport Create(string applicationId, string? installationId, Error error, string? emailAddress, string? comment) =>
        new()
        {
            ApplicationId = applicationId,
            InstallationId = installationId,
            UtcTime = DateTime.UtcNow,
            OperatingSystem = RuntimeInformation.OSDescription,
            RuntimeVersion = RuntimeInformation.FrameworkDescription,
            Error = error,
            EmailAddress = string.IsNullOrWhiteSpace(emailAddress) ? null : emailAddress.Trim(),
            Comment = string.IsNullOrWhiteSpace(comment) ? null : comment,
        };
}
