/*
 * One attachment in a web mail body, with base64 file content and an inline or attachment
 * disposition.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailAttachment
{
    public string ContentId { get; set; }

    public string Content { get; set; }

    public string Type { get; set; }

    public string FileName { get; set; }

    public string Disposition { get; set; }
}
