/*
 * Converts a Mail into request bodies for the web mail service. CreateWebMails splits the To list
 * with the Batch helper and MaxRecipientBatchCount, then lazily yields one WebMail per batch. Each
 * WebMail is paired with that batch's addresses so the sender can track who was reached. Every
 * body repeats the sender, subject, HTML content and attachments.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Server.Mailing.Web.Model;
using Oblatix.CyveTor.Shared.Helpers;

using IOFile = System.IO.File;
using Path = System.IO.Path;

namespace Oblatix.CyveTor.Server.Mailing.Web;

public static class WebMailMapper
{
    const int MaxRecipientBatchCount = 500;

    public static IEnumerable<(WebMail webMail, MailAddress[] mailAddresses)> CreateWebMails(this Mail mail)
    {
        foreach (MailAddress[] toBatch in mail.To.Batch(MaxRecipientBatchCount))
        {
            var webMail = new WebMail();

            webMail.From = CreateEmailAddress(mail.From);
            // Each address gets its own recipient group, so a batch of 500 produces 500 groups
            // with one To entry each, not one shared To list.
            webMail.Recipients = toBatch.Select(to => CreateRecipients(to)).ToArray();

            webMail.Subject = mail.Subject;
            webMail.Contents = new[] { CreateHtmlContent(mail.HtmlContent) };
            // Attachments are read from disk again and base64-encoded for every batch.
            webMail.Attachments = mail.Attachments.Select(a => CreateAttachment(a)).ToArray();

            yield return (webMail, toBatch);
        }
    }

    static WebMailRecipients CreateRecipients(this MailAddress mailAddress)
    {
        var mailRecipient = new WebMailRecipients();
        
        mailRecipient.To = [CreateEmailAddress(mailAddress)];

        return mailRecipient;
    }

    static WebMailEmailAddress CreateEmailAddress(this MailAddress mailAddress)
    {
        return new WebMailEmailAddress { Email = mailAddress.Address, Name = mailAddress.DisplayName };
    }

    static WebMailContent CreateHtmlContent(this string htmlContent)
    {
        return new WebMailContent { Type = "text/html", Value = htmlContent };
    }

    static WebMailAttachment CreateAttachment(this Attachment attachment)
    {
        // Reads the file at the attachment's FileName path. When Name is null, the file part of
        // that path is used instead, and IsInline picks the disposition.
        return new WebMailAttachment
        {
            ContentId = attachment.ContentId,
            Content = Convert.ToBase64String(IOFile.ReadAllBytes(attachment.FileName)),
            Type = attachment.ContentType,
            FileName = attachment.Name ?? Path.GetFileName(attachment.FileName),
            Disposition = attachment.IsInline ? "inline" : "attachment"
        };
    }
}
