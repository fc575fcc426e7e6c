/*
 * Mail view model for the personal range report, rendered with the PersonalRangeReportMailMjml
 * template. Its attachments list the arrow icons chosen by the builder first, then the template's
 * own images.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalSummaryReportMailModel(string Subject, string Title, string Subtitle, MailReportPeriod Period,
    PersonalReportMailDataModel UserRangeData, Translation Translation, Attachment[] AdditionAttachments)
    : IMailTemplateViewModel
{
    public string TemplateName => "PersonalRangeReportMailMjml";

    /// <summary>
    /// Builds a new list on every read, so repeated reads run the helper again.
    /// </summary>
    public IReadOnlyList<Attachment> Attachments => GetAllAttachments().ToList();

    private IEnumerable<Attachment> GetAllAttachments()
    {
        foreach (var additionAttachment in AdditionAttachments)
        {
            yield return additionAttachment;
        }

        foreach (var attachment in MailAttachmentHelper.GetTemplateImages())
        {
            yield return attachment;
        }
    }
}
