namespace Oblatix.CyveTor.Server.ErrorReports;

public interface IErrorReportService
{
    /// <summary>
    /// Logs the error sent by the web app and gives what to post to the error report service, or
    /// null when nothing is to be sent.
    /// </summary>
    SendErrorReportDetails? Save(string? emailAddress, string? comment, string? errorDetails);
}
