/*
 * Turns a mail template view model into a Mail. The model is rendered through MjmlToHtmlRenderer
 * using its own TemplateName, and the resulting HTML, the model's subject and attachments, the
 * sender and the recipients are then put together into one Mail object.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing;

public class MailGenerator
{
    private readonly MjmlToHtmlRenderer _viewRenderer;

    public MailGenerator(MjmlToHtmlRenderer viewRenderer)
    {
        _viewRenderer = viewRenderer;
    }

    public Mail GenerateMailMessages(MailAddress fromEmailAddress, string[] recipients, IMailTemplateViewModel mailTemplateViewModel)
    {
        var html = _viewRenderer.RenderMjmlToHtml(mailTemplateViewModel, mailTemplateViewModel.TemplateName);

        return CreateMail(fromEmailAddress, recipients, mailTemplateViewModel.Subject, html, mailTemplateViewModel.Attachments);
    }

    private Mail CreateMail(MailAddress fromEmailAddress, string[] recipients, string subject, string htmlContent, IReadOnlyList<Attachment> attachments)
    {
        var mail = new Mail(attachments)
        {
            From = fromEmailAddress
        };

        // Each recipient string is parsed by the MailAddress constructor, so a malformed address
        // throws here and no Mail is returned; an empty array leaves To empty.
        recipients.Each(r => mail.To.Add(new MailAddress(r)));

        mail.Subject = subject;
        mail.HtmlContent = htmlContent;

        return mail;
    }
}
