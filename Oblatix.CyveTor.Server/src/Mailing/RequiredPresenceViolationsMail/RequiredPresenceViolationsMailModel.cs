/*
 * Carries everything the violations mail template needs: subject, headings, attachments, period,
 * one user list and the translation. The builder fills DailyUsers for daily mails and Users
 * otherwise, leaving the other null.
 */
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;

public record RequiredPresenceViolationsMailModel(
    string Subject,
    string Title,
    string Subtitle,
    IReadOnlyList<Attachment> Attachments,
    MailReportPeriod Period,
    DailyRequiredPresenceViolationsUserModel[]? DailyUsers,
    RequiredPresenceViolationsUserModel[]? Users,
    Translation Translation
) : IMailTemplateViewModel
{
    public string TemplateName => "RequiredPresenceViolationsMailMjml";

    /// <summary>
    /// Maps each report period to its translated violations label. Any period outside the four
    /// listed values throws.
    /// </summary>
    public string GetMailingPeriodTranslation() =>
        Period switch
        {
            MailReportPeriod.Annual =>
                Translation.Mapper.GetValueOrDefault("administration.emailReports.annualViolations")!,
            MailReportPeriod.Monthly =>
                Translation.Mapper.GetValueOrDefault("administration.emailReports.monthlyViolations")!,
            MailReportPeriod.Weekly =>
                Translation.Mapper.GetValueOrDefault("administration.emailReports.weeklyViolations")!,
            MailReportPeriod.Daily =>
                Translation.Mapper.GetValueOrDefault("administration.emailReports.dailyViolations")!,
            _ => throw new ArgumentOutOfRangeException()
        };
}
