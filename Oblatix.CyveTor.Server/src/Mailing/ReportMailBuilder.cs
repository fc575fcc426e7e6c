/*
 * Chooses and runs the builder that produces the view model for one scheduled report mail.
 * BuildAsync loads the translation, parses the stored report type and works out a team and user
 * target. It then dispatches: violation reports go to the overtime or required-presence builders,
 * and summary reports go to one of four builders depending on whether a user is targeted and
 * whether the period is daily. The returned IMailTemplateViewModel is what MailGenerator renders.
 */
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Mailing.OvertimeViolationsMail;
using Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Range;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing;

public class ReportMailBuilder
{
    private readonly OvertimeViolationsMailBuilder _overtimeViolationsMailBuilder;
    private readonly RequiredPresenceViolationsMailBuilder _requiredPresenceViolationsMailBuilder;
    private readonly PersonalSummaryReportMailBuilder _singleUserRangeSummaryReportMailBuilder;
    private readonly PersonalDailyReportMailBuilder _personalDailyReportMailBuilder;
    private readonly TranslationCache _translationCache;
    private readonly TeamDailyReportMailBuilder _teamDailyReportMailBuilder;
    private readonly TeamRangeReportMailBuilder _teamRangeReportMailBuilder;

    public ReportMailBuilder(OvertimeViolationsMailBuilder overtimeViolationsMailBuilder, 
        RequiredPresenceViolationsMailBuilder requiredPresenceViolationsMailBuilder,
        PersonalSummaryReportMailBuilder singleUserRangeSummaryReportMailBuilder,
        PersonalDailyReportMailBuilder personalDailyReportMailBuilder,
        TranslationCache translationCache,
        TeamDailyReportMailBuilder teamDailyReportMailBuilder, 
        TeamRangeReportMailBuilder teamRangeReportMailBuilder)
    {
        _overtimeViolationsMailBuilder = overtimeViolationsMailBuilder;
        _translationCache = translationCache;
        _teamDailyReportMailBuilder = teamDailyReportMailBuilder;
        _teamRangeReportMailBuilder = teamRangeReportMailBuilder;
        _requiredPresenceViolationsMailBuilder = requiredPresenceViolationsMailBuilder;
        _singleUserRangeSummaryReportMailBuilder = singleUserRangeSummaryReportMailBuilder;
        _personalDailyReportMailBuilder = personalDailyReportMailBuilder;
    }

    public async Task<IMailTemplateViewModel> BuildAsync(DateOnly currentDate, 
        EmailReportSettings emailReport, 
        int? personalReportRecipientId,
        MailReportPeriod mailReportPeriod, 
        bool forceCurrentPeriod,
        CancellationToken cancellationToken)
    {
        // The translation is fetched once up front and passed to whichever builder runs.
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        // A parsed value other than the three handled types reaches the default arm and throws
        // ArgumentOutOfRangeException.
        var emailReportType = EmailReportTypeFormatter.ParseMailReportType(emailReport.MailReportType);
            
        // A team is targeted only for non-personal reports with a non-zero TeamId, and 0 counts as
        // no team. For example, recipient 5 with TeamId 3 gives a null teamId, while a null
        // recipient with TeamId 3 gives 3.
        var teamId = personalReportRecipientId == null && emailReport.TeamId != 0 ? emailReport.TeamId : null;
        // A personal recipient overrides the report's own UserId; otherwise the stored UserId is
        // used, and it may be null.
        var userId = personalReportRecipientId ?? emailReport.UserId;
        return emailReportType switch
        {
            EmailReportType.Summary =>
                await GetSummaryReportMailAsync(),

            EmailReportType.RequiredPresenceViolations =>
                await _requiredPresenceViolationsMailBuilder.BuildRequiredPresenceViolationsMailAsync(currentDate, teamId, userId, mailReportPeriod, forceCurrentPeriod, translation, cancellationToken),

            EmailReportType.OvertimeViolations =>
                await _overtimeViolationsMailBuilder.BuildOvertimeViolationsMailAsync(currentDate, emailReport.OvertimeThreshold, teamId, userId, mailReportPeriod, forceCurrentPeriod, translation, cancellationToken),
                
            _ => throw new ArgumentOutOfRangeException(nameof(emailReportType), emailReportType, null)
        };

        // As a local function, this shares translation, userId, teamId and the other BuildAsync
        // arguments.
        async Task<IMailTemplateViewModel> GetSummaryReportMailAsync()
        {
            // A user target wins over a team: when both userId and teamId are set, a personal
            // report is built and teamId is ignored.
            if (userId != null)
            {
                if (mailReportPeriod == MailReportPeriod.Daily)
                    return await _personalDailyReportMailBuilder.GetAsync(currentDate, userId.Value, mailReportPeriod, forceCurrentPeriod, translation, cancellationToken).ConfigureAwait(false);

                return await _singleUserRangeSummaryReportMailBuilder.Get(currentDate, userId.Value, mailReportPeriod, forceCurrentPeriod, translation, cancellationToken).ConfigureAwait(false);
            }

            // Team reports receive teamId as it is, which is null when no team is set; the daily
            // team builder takes no period argument.
            if (mailReportPeriod == MailReportPeriod.Daily)
                return await _teamDailyReportMailBuilder.GetAsync(currentDate, teamId, forceCurrentPeriod, translation, cancellationToken).ConfigureAwait(false);

            // Every non-daily period for a team goes through this one range builder, which
            // receives the period.
            return await _teamRangeReportMailBuilder.GetAsync(currentDate, teamId, mailReportPeriod, forceCurrentPeriod, translation, cancellationToken).ConfigureAwait(false);
        }
    }
}
