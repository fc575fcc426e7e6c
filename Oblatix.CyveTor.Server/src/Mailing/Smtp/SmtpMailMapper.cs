/*
 * Converts a Mail into MimeKit messages ready for SMTP sending. CreateMailMessages picks the
 * recipient layout, CreateMailMessage fills in the addresses, subject, sender and HTML body, and
 * CreateAttachment builds each non-inline file part. Messages are produced lazily, so each one is
 * built only when the caller enumerates to it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MimeKit;

namespace Oblatix.CyveTor.Server.Mailing.Smtp
{
    /// <summary>
    /// Provides methods for converting Mail to MimeMessage.
    /// </summary>
    public static class SmtpMailMapper
    {
        /// <summary>
        /// Creates MimeMessage instances based on the provided Mail information.
        /// With up to 20 recipients in the Mail To property, a separate message is created
        /// for each recipient; with more, a single message is created with all recipients in Bcc.
        /// </summary>
        /// <param name="mail">The Mail information.</param>
        /// <returns>List of <see cref="MimeMessage"/> represented by the Mail.</returns>
        public static IEnumerable<MimeMessage> CreateMailMessages(this Mail mail)
        {
            // The cutoff is inclusive: 20 recipients give 20 single-recipient messages, while 21
            // give one message.
            if (mail.To.Count <= 20)
            {
                foreach (var to in mail.To)
                {
                    yield return mail.CreateMailMessage([new MailboxAddress(to.DisplayName, to.Address)]);
                }
            }
            else
            {
                // The To header is left empty and every recipient goes into Bcc, so recipients do
                // not see each other's addresses.
                yield return mail.CreateMailMessage(bcc: mail.To.Select(t => new MailboxAddress(t.DisplayName, t.Address)));
            }
        }

        private static MimeMessage CreateMailMessage(
            this Mail mail,
            IEnumerable<InternetAddress> to = null,
            IEnumerable<InternetAddress> cc = null,
            IEnumerable<InternetAddress> bcc = null)
        {
            var mimeMessage = new MimeMessage();

            if (to != null)
            {
                mimeMessage.To.AddRange(to);
            }

            if (cc != null)
            {
                mimeMessage.Cc.AddRange(cc);
            }

            if (bcc != null)
            {
                mimeMessage.Bcc.AddRange(bcc);
            }

            mimeMessage.Subject = mail.Subject;
            mimeMessage.From.Add(new MailboxAddress(mail.From?.DisplayName, mail.From?.Address));

            var builder = new BodyBuilder
            {
                TextBody = "",
                HtmlBody = mail.HtmlContent,
            };

            foreach (var att in mail.Attachments)
            {
                if (att.IsInline)
                {
                    // Inline attachments become linked resources read from FileName, and they keep
                    // the mail's ContentId so the HTML body can reference them.
                    var builderAttachment = builder.LinkedResources.Add(att.FileName);
                    builderAttachment.ContentId = att.ContentId;
                }
                else
                {
                    builder.Attachments.Add(att.CreateAttachment());
                }
            }

            mimeMessage.Body = builder.ToMessageBody();

            return mimeMessage;
        }

        private static MimePart CreateAttachment(this Attachment attachment)
        {
            // The content type must split into exactly two parts: "image/png" gives "image" and
            // "png", while "application" alone throws.
            var split = attachment.ContentType.Split("/");
            if (split.Length != 2)
                throw new System.InvalidOperationException("Invalid content type");

            // The file path is resolved against the current working directory. The disposition
            // header takes Name rather than FileName, and the opened stream stays with the
            // returned part.
            var ans = new MimePart(split[0], split[1])
            {
                ContentId = attachment.ContentId,
                Content = new MimeContent(File.OpenRead(Path.GetFullPath(attachment.FileName, Directory.GetCurrentDirectory())),
                    ContentEncoding.Default),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = attachment.Name
            };

            return ans;
        }
    }
}
