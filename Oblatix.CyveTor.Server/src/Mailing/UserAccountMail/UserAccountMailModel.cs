/*
 * View model for set-password mails, carrying the link and a create-or-reset choice. It uses the
 * SetPasswordMailMjml template and the shared template images.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

public record UserAccountMailModel(string Subject, string SetPasswordUrl, SetPasswordType SetPasswordType, Translation Translation)
    : IMailTemplateViewModel
{
    public string TemplateName => "SetPasswordMailMjml";

    public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();
}
