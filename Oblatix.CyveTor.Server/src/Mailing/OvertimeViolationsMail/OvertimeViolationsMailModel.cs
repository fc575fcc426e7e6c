/*
 * Holds the rendered fields of the overtime-violations mail and binds them to the
 * OvertimeViolationsMailMjml template and to the images from MailAttachmentHelper. Users keeps the
 * order set by the builder.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.OvertimeViolationsMail;

public record OvertimeViolationsMailModel(
    string Subject,
    string Title,
    string Subtitle,
    MailReportPeriod Period,
    OvertimeViolationsUserModel[] Users,
    Translation Translation
) : IMailTemplateViewModel
{
    public string TemplateName => "OvertimeViolationsMailMjml";
    public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();

    /// <summary>
    /// Picks the translation key that matches the period. A key that is missing from the mapper
    /// yields null, and any period value other than the four listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public string GetMailingPeriodTranslation() =>
        Period switch
        {
            MailReportPeriod.Annual => Translation.Mapper.GetValueOrDefault(
                "administration.emailReports.annualViolations"
            ),
            MailReportPeriod.Monthly => Translation.Mapper.GetValueOrDefault(
                "administration.emailReports.monthlyViolations"
            ),
            MailReportPeriod.Weekly => Translation.Mapper.GetValueOrDefault(
                "administration.emailReports.weeklyViolations"
            ),
            MailReportPeriod.Daily => Translation.Mapper.GetValueOrDefault(
                "administration.emailReports.dailyViolations"
            ),
            _ => throw new ArgumentOutOfRangeException()
        };
}
