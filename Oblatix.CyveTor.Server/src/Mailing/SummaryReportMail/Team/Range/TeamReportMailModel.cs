/*
 * Holds the data for the team range report mail, and exposes the template name and the attachments
 * that the mail is sent with.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range;

public record TeamReportMailModel(
    string Subject,
    string Title,
    string Subtitle,
    MailReportPeriod Period,
    TeamReportRangeMailModel TeamRangeReport,
    Translation Translation,
    Attachment[] AdditionAttachments) : IMailTemplateViewModel
{
    public string TemplateName => "TeamRangeReportMailMjml";
    /// <summary>
    /// Builds a new list on every read, with the template images first and AdditionAttachments
    /// after them, in that order.
    /// </summary>
    public IReadOnlyList<Attachment> Attachments => GetAllAttachments().ToList();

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
