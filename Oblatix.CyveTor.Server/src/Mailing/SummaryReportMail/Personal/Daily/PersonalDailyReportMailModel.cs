/*
 * Describes the mail view for the personal daily report: subject, title, subtitle, the report body
 * and the MJML template name. Its attachment list joins the fixed attachments with the arrow icons
 * the builder chose.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;

public record PersonalDailyReportMailModel(
    string Subject,
    string Title,
    string Subtitle,
    MailReportPeriod Period,
    PersonalReportDailyMailModel UserReport,
    Translation Translation,
    Attachment[] AdditionAttachments
    ) : IMailTemplateViewModel
{
    public string TemplateName => "PersonalDailyReportMailMailMjml";

    /// <summary>
    /// The list is rebuilt on every access. Duplicates are not removed.
    /// </summary>
    public IReadOnlyList<Attachment> Attachments => GetAllAttachments().ToList();

    /// <summary>
    /// Order is fixed: the tag-colour image, then the template images, then AdditionAttachments.
    /// </summary>
    private IEnumerable<Attachment> GetAllAttachments()
    {
        yield return MailAttachmentHelper.TagColoredMjml;
        foreach (var a in MailAttachmentHelper.GetTemplateImages())
        {
            yield return a;
        }

        foreach (var a in AdditionAttachments)
        {
            yield return a;
        }
    }
}
