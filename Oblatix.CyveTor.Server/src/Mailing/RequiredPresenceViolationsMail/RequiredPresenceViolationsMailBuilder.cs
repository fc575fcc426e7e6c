/*
 * Produces the model for the arrive-late/leave-early violations mail, or null when nobody
 * violated. It works out the reporting window from the period and the configured first day of
 * week, then loads the start/end report for that window with one item per user. The result then
 * takes one of two shapes. Daily mails show each user's average start and end times where they
 * break the expected times, while longer periods show per-user counts of late and early days. Both
 * shapes share the subject, the subtitle and the inline image attachments.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;

public class RequiredPresenceViolationsMailBuilder
{
    private readonly StartEndService _startEndService;
    private readonly GlobalAppSettings _globalAppSettings;

    public RequiredPresenceViolationsMailBuilder(StartEndService startEndService, GlobalAppSettings globalAppSettings)
    {
        _startEndService = startEndService;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Every label comes from translation, with built-in English text used when a key is missing.
    /// </summary>
    public async Task<RequiredPresenceViolationsMailModel?> BuildRequiredPresenceViolationsMailAsync(
        DateOnly currentDate,
        int? teamId,
        int? userId,
        MailReportPeriod period,
        bool forceCurrentPeriod,
        Translation translation,
        CancellationToken cancellationToken
    )
    {
        // One snapshot is taken so the first day of week and the decimal separator come from the
        // same settings state.
        var snapshot = _globalAppSettings.GetSnapshot();

        var mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

        // A null userId sends an empty user list, so only teamId narrows the query. Grouping by
        // user makes each item one person, whose GroupName becomes the username.
        var report = await _startEndService.GetAsync(
            mailPeriod.Current.Start,
            mailPeriod.Current.End,
            teamId,
            userId == null
                ? []
                :
                [
                    userId.Value.ToString()
                ],
            GroupByUnit.User,
            null,
            cancellationToken: cancellationToken
        );

        // Build template data
        IReadOnlyList<Attachment> attachments = MailAttachmentHelper.GetTemplateImages();
        // The subtitle uses the same current interval as the query, so the mail header matches the
        // reported data.
        var subtitle = DateRangeHelper.Format(
            period.ToMailingDateRangeType(),
            new Interval<DateOnly>(mailPeriod.Current.Start, mailPeriod.Current.End),
            translation
        );

        // A daily row is kept only if an expected start or end is set and the average start is
        // after it or the average end is before it. A missing average is compared as int.MaxValue
        // or int.MinValue, so it counts as a breach, but only when the matching expectation
        // exists. Comparing against null is false. For example, an average start of 30600 s
        // against 28800 s is late, and the cell shows the formatted average, not the gap. Rows
        // whose arrival reads as no data sort last, then by username.
        if (period == MailReportPeriod.Daily)
        {
            // Transform items to users with daily data
            var users = report.Items
                .Where(i => i is { ExpectedStartTime: not null } or { ExpectedEndTime: not null } &&
                            ((i.AverageStartTime ?? int.MaxValue) > i.ExpectedStartTime ||
                             (i.AverageEndTime ?? int.MinValue) < i.ExpectedEndTime)
                )
                .Select(i => new DailyRequiredPresenceViolationsUserModel(
                        i.GroupName.MustNotBeNull(),
                        ArriveLate: i.ExpectedStartTime != null
                            ? i.AverageStartTime == null
                                ? translation.Mapper.GetValueOrDefault("noData") ?? "No data"
                                : i.AverageStartTime > i.ExpectedStartTime
                                    ? TimeSpanSeconds.FromSeconds(i.AverageStartTime.Value).ToTimeSpanString(
                                        new FormatTimeSpanOptions(
                                            snapshot.GetDisplayDecimalSeparator(),
                                            default(TimeSpanFormat),
                                            null,
                                            false,
                                            false,
                                            true,
                                            false
                                        )
                                    )
                                    : null
                            : null,
                        LeaveEarly: i.ExpectedEndTime != null
                            ? i.AverageEndTime == null
                                ? translation.Mapper.GetValueOrDefault("noData") ?? "No data"
                                : i.AverageEndTime < i.ExpectedEndTime
                                    ? TimeSpanSeconds.FromSeconds(i.AverageEndTime.Value).ToTimeSpanString(
                                        new FormatTimeSpanOptions(
                                            snapshot.GetDisplayDecimalSeparator(),
                                            default(TimeSpanFormat),
                                            null,
                                            false,
                                            false,
                                            true,
                                            false
                                        )
                                    )
                                    : null
                            : null
                    )
                )
                .OrderBy(u => u.ArriveLate == (translation.Mapper.GetValueOrDefault("noData") ?? "No data") ? 1 : 0)
                .ThenBy(i => i.Username)
                .ToArray();

            // A null cell means that side had no expectation or no breach. If any row has one, an
            // inline PNG with content id checkmark is added so the template can refer to it.
            if (users.Any(u => u.ArriveLate == null || u.LeaveEarly == null))
            {
                attachments = attachments.Append(
                    new Attachment
                    {
                        ContentId = "checkmark",
                        ContentType = MediaTypes.ImagePng,
                        FileName = Path.Combine(Path.Combine(FileServer.ContentFolder, "assets"), "li-check.png"),
                        IsInline = true,
                        Name = "checkmark",
                    }
                ).ToArray();
            }

            // With no violating users no mail is built. The subject joins the title and subtitle
            // with a dash, and only DailyUsers is filled.
            return users.Any()
                ? new RequiredPresenceViolationsMailModel(
                    (translation.Mapper.GetValueOrDefault("requiredPresenceViolationsMail.title") ??
                     "Arrive late / leave early violations") + " - " +
                    subtitle,
                    translation.Mapper.GetValueOrDefault("requiredPresenceViolationsMail.title") ??
                    "Arrive late / leave early violations",
                    subtitle,
                    attachments,
                    period,
                    users,
                    null,
                    translation
                )
                : null;
        }

        // Transform items to users
        RequiredPresenceViolationsUserModel[] requiredPresenceUsers = report.Items
            .Where(i => i.DaysEarlyLeave > 0 || i.DaysLateForWork > 0)
            .Select(i => new RequiredPresenceViolationsUserModel(
                    i.GroupName.MustNotBeNull(),
                    (i.DaysLateForWork ?? 0).ToString(),
                    (i.DaysEarlyLeave ?? 0).ToString(),
                    ((i.DaysLateForWork ?? 0) + (i.DaysEarlyLeave ?? 0)).ToString()
                )
            )
            .OrderBy(u => u.Username)
            .ToArray();

        // Longer periods count days instead. A user is kept when either count is above zero, and a
        // null count fails that test. Null counts print as 0, and Total is their sum, so 3 late
        // and 2 early days give 5. Only Users is filled, and null is again returned when the list
        // is empty.
        return requiredPresenceUsers.Any()
            ? new RequiredPresenceViolationsMailModel(
                (translation.Mapper.GetValueOrDefault("requiredPresenceViolationsMail.title") ??
                 "Arrive late / leave early violations") + " - " +
                subtitle,
                translation.Mapper.GetValueOrDefault("requiredPresenceViolationsMail.title") ??
                "Arrive late / leave early violations",
                subtitle,
                attachments,
                period,
                null,
                requiredPresenceUsers,
                translation
            )
            : null;
    }
}
