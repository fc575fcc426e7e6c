/*
 * Records, per Id and optional personal recipient id, the last scheduled and sent UTC times of
 * daily, weekly, monthly and yearly reports, keyed by EmailReportStateKey.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportStateSettings(
    string Id,
    int? PersonalReportRecipientId = null,
    DateTimeSeconds? DailyLastScheduledUtcTime = null,
    DateTimeSeconds? DailyLastSentUtcTime = null,
    DateTimeSeconds? WeeklyLastScheduledUtcTime = null,
    DateTimeSeconds? WeeklyLastSentUtcTime = null,
    DateTimeSeconds? MonthlyLastScheduledUtcTime = null,
    DateTimeSeconds? MonthlyLastSentUtcTime = null,
    DateTimeSeconds? YearlyLastScheduledUtcTime = null,
    DateTimeSeconds? YearlyLastSentUtcTime = null) {
    public EmailReportStateKey GetStateKey() {
        return new EmailReportStateKey(Id, PersonalReportRecipientId);
    }

    /// <summary>
    /// Both parts must match; lifted int? equality makes a null recipient id match only a null one.
    /// </summary>
    public bool IsMatch(EmailReportStateKey stateKey) {
        return stateKey.Id == Id && stateKey.PersonalReportRecipientId == PersonalReportRecipientId;
    }
}
