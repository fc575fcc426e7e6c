/*
 * Builds the overtime-violations mail for one report period. It resolves the period's date
 * interval using the first day of week from the global settings, asks OvertimeService for per-user
 * totals in that interval, and keeps only users whose actual work time differs from the expected
 * time by at least the threshold. It formats those users' times as strings and wraps them with a
 * translated title and a period subtitle. When no user qualifies it returns null instead of a
 * model with an empty list.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.OvertimeViolationsMail;

public class OvertimeViolationsMailBuilder
{
    private readonly OvertimeService _overtimeService;
    private readonly GlobalAppSettings _globalAppSettings;

    public OvertimeViolationsMailBuilder(
        OvertimeService overtimeService,
        GlobalAppSettings globalAppSettings
    )
    {
        _overtimeService = overtimeService;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// overtimeThreshold is in whole hours and is multiplied by 3600 so it can be compared with the
    /// seconds the rows carry. A null userId sends an empty user list to the query instead of a
    /// one-element list.
    /// </summary>
    public async Task<OvertimeViolationsMailModel?> BuildOvertimeViolationsMailAsync(
        DateOnly currentDate,
        int overtimeThreshold,
        int? teamId,
        int? userId,
        MailReportPeriod period,
        bool forceCurrentPeriod,
        Translation translation,
        CancellationToken cancellationToken
    )
    {
        // A single snapshot is used, so the first day of week, the decimal separator and the
        // time-span format all come from the same settings state.
        var snapshot = _globalAppSettings.GetSnapshot();
        // MailPeriod turns the report period and currentDate into the Current interval. Its Start
        // and End bound both the query and the subtitle.
        var mailPeriod = new MailPeriod(
            period,
            currentDate,
            snapshot.GetGeneralFirstDayOfWeek(),
            forceCurrentPeriod
        );

        // Rows are grouped by user, so each row's GroupName is taken as the user name below.
        var overtimeModel = await _overtimeService.GetOvertimeAsync(
            mailPeriod.Current.Start,
            mailPeriod.Current.End,
            teamId,
            userId.HasValue ? [userId.Value.ToString()] : [],
            GroupByUnit.User,
            daysOfWeek: DaysOfWeek.All,
            today: currentDate,
            cancellationToken: cancellationToken
        );

        // Rows with no expected work time are dropped. The absolute difference flags undertime as
        // well as overtime: with threshold 2 the limit is 7200 seconds, so 30h worked against 40h
        // expected (36000 s apart) is kept, while 41h against 40h (3600 s apart) is not. A
        // threshold of 0 keeps every row that has an expected time, and null Rows gives an empty
        // array. Difference is total minus expected and uses DaysClassic only when the settings
        // select it, otherwise Classic like the other two columns. Users are sorted by name.
        var users =
            overtimeModel
                .Rows?.Where(r =>
                    r.ExpectedWorkTime.HasValue
                    && Math.Abs(
                        (r.TotalWorkTime ?? 0) - r.ExpectedWorkTime.Value
                    ) >= overtimeThreshold * 3600
                )
                .Select(r => new OvertimeViolationsUserModel(
                    Username: r.GroupName.MustNotBeNull(),
                    ExpectedWorkTime: TimeSpanSeconds
                        .FromSeconds(r.ExpectedWorkTime ?? 0)
                        .ToTimeSpanString(
                            new FormatTimeSpanOptions(
                                DecimalSeparator: snapshot.GetDisplayDecimalSeparator(),
                                Format: TimeSpanFormat.Classic,
                                DatetimeSeparator: null,
                                HideSeconds: false,
                                HideWhenZeroHours: false,
                                IsAlwaysPositive: true,
                                IsAlwaysNegative: false
                            )
                        ),
                    ActualWorkTime: TimeSpanSeconds
                        .FromSeconds(r.TotalWorkTime ?? 0)
                        .ToTimeSpanString(
                            new FormatTimeSpanOptions(
                                DecimalSeparator: snapshot.GetDisplayDecimalSeparator(),
                                Format: TimeSpanFormat.Classic,
                                DatetimeSeparator: null,
                                HideSeconds: false,
                                HideWhenZeroHours: false,
                                IsAlwaysPositive: true,
                                IsAlwaysNegative: false
                            )
                        ),
                    Difference: TimeSpanSeconds
                        .FromSeconds(
                            (r.TotalWorkTime ?? 0L) - (r.ExpectedWorkTime ?? 0L)
                        )
                        .ToTimeSpanString(
                            new FormatTimeSpanOptions(
                                DecimalSeparator: snapshot.GetDisplayDecimalSeparator(),
                                Format:
                                    snapshot.GetDisplayStatisticsTimeSpanFormat()
                                    == TimeSpanFormat.DaysClassic
                                        ? TimeSpanFormat.DaysClassic
                                        : TimeSpanFormat.Classic,
                                DatetimeSeparator: null,
                                HideSeconds: false,
                                HideWhenZeroHours: false,
                                IsAlwaysPositive: true,
                                IsAlwaysNegative: false
                            )
                        )
                    )
                )
                .OrderBy(u => u.Username)
                .ToArray()
            ?? [];

        // The subtitle shows the same interval the data was queried for, formatted by
        // DateRangeHelper with the translation.
        var periodString = DateRangeHelper.Format(
            period.ToMailingDateRangeType(),
            new Interval<DateOnly>(mailPeriod.Current.Start, mailPeriod.Current.End),
            translation
        );

        // Subject and Title share the title key and fall back to "Overtime violations" when the
        // key is missing. The subject appends the period string after a hyphen.
        return users.Any()
            ? new OvertimeViolationsMailModel(
                Subject:
                $"{translation.Mapper.GetValueOrDefault("overtimeViolationsMail.title") ?? "Overtime violations"} - {periodString}",
                Title: translation.Mapper.GetValueOrDefault(
                    "overtimeViolationsMail.title"
                ) ?? "Overtime violations",
                Subtitle: periodString,
                Period: period,
                Users: users,
                Translation: translation
            )
            : null;
    }
}
