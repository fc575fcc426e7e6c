/*
 * Converts report send-state between the stored settings, which keep every timestamp as UTC
 * DateTimeSeconds, and a combined shape that also exposes the weekly, monthly and yearly
 * timestamps as local DateTime values in a given time zone. Create fills both forms from the
 * settings, and ToSettings converts back. On the way back, each UTC value is used where present,
 * and otherwise the matching local value is converted. Both directions must use the same time
 * zone, or a round trip will shift the instants. Daily timestamps exist only in UTC form, so they
 * pass through untouched.
 */
using System;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportStateWithLegacySettings(
    string Id,
    int? RecipientId = null,
    DateTime? WeeklyLastScheduled = null,
    DateTime? WeeklyLastSent = null,
    DateTime? MonthlyLastScheduled = null,
    DateTime? MonthlyLastSent = null,
    DateTime? YearlyLastScheduled = null,
    DateTime? YearlyLastSent = null,
    DateTimeSeconds? DailyLastScheduledUtcTime = null,
    DateTimeSeconds? DailyLastSentUtcTime = null,
    DateTimeSeconds? WeeklyLastScheduledUtcTime = null,
    DateTimeSeconds? WeeklyLastSentUtcTime = null,
    DateTimeSeconds? MonthlyLastScheduledUtcTime = null,
    DateTimeSeconds? MonthlyLastSentUtcTime = null,
    DateTimeSeconds? YearlyLastScheduledUtcTime = null,
    DateTimeSeconds? YearlyLastSentUtcTime = null)
{
    public static EmailReportStateWithLegacySettings Create(EmailReportStateSettings settings, TimeZoneInfo timeZone)
    {
        return new EmailReportStateWithLegacySettings(
            Id: settings.Id,
            RecipientId: settings.PersonalReportRecipientId,
            WeeklyLastScheduled: ToLocalTime(settings.WeeklyLastScheduledUtcTime, timeZone),
            WeeklyLastSent: ToLocalTime(settings.WeeklyLastSentUtcTime, timeZone),
            MonthlyLastScheduled: ToLocalTime(settings.MonthlyLastScheduledUtcTime, timeZone),
            MonthlyLastSent: ToLocalTime(settings.MonthlyLastSentUtcTime, timeZone),
            YearlyLastScheduled: ToLocalTime(settings.YearlyLastScheduledUtcTime, timeZone),
            YearlyLastSent: ToLocalTime(settings.YearlyLastSentUtcTime, timeZone),
            DailyLastScheduledUtcTime: settings.DailyLastScheduledUtcTime,
            DailyLastSentUtcTime: settings.DailyLastSentUtcTime,
            WeeklyLastScheduledUtcTime: settings.WeeklyLastScheduledUtcTime,
            WeeklyLastSentUtcTime: settings.WeeklyLastSentUtcTime,
            MonthlyLastScheduledUtcTime: settings.MonthlyLastScheduledUtcTime,
            MonthlyLastSentUtcTime: settings.MonthlyLastSentUtcTime,
            YearlyLastScheduledUtcTime: settings.YearlyLastScheduledUtcTime,
            YearlyLastSentUtcTime: settings.YearlyLastSentUtcTime);
    }
    
    public EmailReportStateSettings ToSettings(TimeZoneInfo timeZone)
    {
        return new EmailReportStateSettings(Id,
            PersonalReportRecipientId: RecipientId,
            DailyLastScheduledUtcTime: DailyLastScheduledUtcTime,
            DailyLastSentUtcTime: DailyLastSentUtcTime,
            WeeklyLastScheduledUtcTime: WeeklyLastScheduledUtcTime ?? ToUtcTime(WeeklyLastScheduled, timeZone),
            WeeklyLastSentUtcTime: WeeklyLastSentUtcTime ?? ToUtcTime(WeeklyLastSent, timeZone),
            MonthlyLastScheduledUtcTime: MonthlyLastScheduledUtcTime ?? ToUtcTime(MonthlyLastScheduled, timeZone),
            MonthlyLastSentUtcTime: MonthlyLastSentUtcTime ?? ToUtcTime(MonthlyLastSent, timeZone),
            YearlyLastScheduledUtcTime: YearlyLastScheduledUtcTime ?? ToUtcTime(YearlyLastScheduled, timeZone),
            YearlyLastSentUtcTime: YearlyLastSentUtcTime ?? ToUtcTime(YearlyLastSent, timeZone));
    }

    private static DateTime? ToLocalTime(DateTimeSeconds? utcTime, TimeZoneInfo timeZone)
    {
        // A null UTC value stays null; otherwise the value is cast to DateTime and shifted by the
        // zone's offset in effect at that instant.
        return utcTime.HasValue ? TimeZoneInfo.ConvertTimeFromUtc((DateTime)utcTime.Value, timeZone) : null;
    }

    private static DateTimeSeconds? ToUtcTime(DateTime? localTime, TimeZoneInfo timeZone)
    {
        // ConvertTimeToUtc treats ambiguous local times as standard time and throws
        // ArgumentException for a time inside a skipped daylight-saving gap.
        return localTime.HasValue ? (DateTimeSeconds?)TimeZoneInfo.ConvertTimeToUtc(localTime.Value, timeZone) : null;
    }
}
