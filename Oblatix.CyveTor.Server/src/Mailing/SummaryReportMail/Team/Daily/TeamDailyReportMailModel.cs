/*
 * Carries the content of the daily team mail, names its MJML template, and combines the shared
 * template images with the extra attachments of each mail.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily;

public record TeamDailyReportMailModel(
    string Subject,
    string Title,
    string Subtitle,
    MailReportPeriod Period,
    Report.Models.TeamReportDailyMailModel? TeamReport,
    Translation Translation,
    Attachment[] AdditionAttachments
) : IMailTemplateViewModel
{
    public string TemplateName => "TeamReportDailyMailMjml";

    /// <summary>
    /// Rebuilt on each read: the template images come first, then AdditionAttachments in their
    /// given order.
    /// </summary>
    public IReadOnlyList<Attachment> Attachments => [..GetAllAttachments()];

    private IEnumerable<Attachment> GetAllAttachments()
    {
        foreach (var attachment in MailAttachmentHelper.GetTemplateImages())
        {
            yield return attachment;
        }

        foreach (var attachment in AdditionAttachments)
        {
            yield return attachment;
        }
    }
}
