/*
 * Turns a JavaScript error reported by the client into the data needed to forward it. Save writes
 * the details to the application log, then returns the target URL, the XML content type and the
 * serialized report; nothing here sends it. The content is built by wrapping the details in an
 * Error, passing that to SharedErrorReportFactory with an application id and the optional email
 * and comment, and serializing the resulting ErrorReport with DataContractSerializer.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ErrorReports;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ErrorReports;

public class ErrorReportService : IErrorReportService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ErrorReportService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public SendErrorReportDetails Save(string? emailAddress, string? comment, string? errorDetails)
    {
        ApplicationLog.WriteError($"Javascript error: {errorDetails}");

        return CreateErrorReportDetails(emailAddress, comment, errorDetails);
    }

    private SendErrorReportDetails CreateErrorReportDetails(string? emailAddress, string? comment, string? errorDetails)
    {
        return new SendErrorReportDetails
        {
            Url = ServiceUrls.ErrorReportService + "/save",
            ContentType = Shared.Http.MediaTypes.ApplicationXml,
            Content = CreateErrorContent(emailAddress, comment, errorDetails),
        };
    }

    private string CreateErrorContent(string? emailAddress, string? comment, string? errorDetails)
    {
        // The id is "S" joined directly to the running version string, with no separator.
        var applicationId = "S" + SystemInfo.Current.ApplicationVersionString;
        var error = CreateError(errorDetails);
        var errorReport = SharedErrorReportFactory.Create(applicationId, null, error, emailAddress, comment);
        return Serialize(errorReport);
    }

    private string Serialize(ErrorReport errorReport)
    {
        // The serializer writes into an in-memory stream, and the bytes are then decoded as UTF-8
        // so the XML can be returned as a string.
        using var stream = new MemoryStream();
        var serializer = new DataContractSerializer(typeof(ErrorReport));
        serializer.WriteObject(stream, errorReport);
        UTF8Encoding enc = new UTF8Encoding(false);
        return enc.GetString(stream.ToArray());
    }

    private Error CreateError(string? errorDetails)
    {
        // Message may be null when no details were given, and the error is always typed as
        // "Javascript".
        return new Error
        {
            ErrorType = "Javascript",
            Message = errorDetails,
        };
    }
}
