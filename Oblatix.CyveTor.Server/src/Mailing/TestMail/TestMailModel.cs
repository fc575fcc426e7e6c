/*
 * View model for the test mail. It selects the TestMailMjml template and fetches the shared
 * template images on each read.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

public record TestMailModel(string Subject, string ServerUrl, Translation Translation)
    : IMailTemplateViewModel
{
    public string TemplateName => "TestMailMjml";

    public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();
}
