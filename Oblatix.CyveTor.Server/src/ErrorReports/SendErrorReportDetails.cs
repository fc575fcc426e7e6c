/*
 * Holds the URL, content type and body of an error report still to be sent.
 */
namespace Oblatix.CyveTor.Server.ErrorReports
{
    public class SendErrorReportDetails
    {
        public string Url { get; set; } = null!;

        public string ContentType { get; set; } = null!;

        public string Content { get; set; } = null!;
    }
}
