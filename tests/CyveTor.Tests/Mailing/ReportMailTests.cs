using Autofac;
using CyveTor.Tests.Users;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// The scheduled report mails: ReportsEmailSender, as its scheduler runs it, builds each due
/// report from the database, mails it and records the period as sent. Over PostgreSQL, with the
/// mails kept in memory.
/// </summary>
[Collection(UsersTestDatabase.Collection)]
public sealed class ReportMailTests : IAsyncLifetime
{
    // The report readers' registry of timeline views, as ServerModule registers it.
    private readonly UsersTestDatabase _db = new(builder => builder.RegisterType<TimelineViewPropertiesRegistry>()
        .As<ITimelineViewPropertiesReader, ITimelineViewPropertiesRegistry>().SingleInstance());

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    /// <summary>
    /// The server's first-start defaults, the mail and work time settings of the administration
    /// and one team report for everyone, due at 08:00 UTC.
    /// </summary>
    private async Task<GlobalAppSettings> SetUpReportAsync(bool daily)
    {
        // The defaults that the server writes into a new database at its first start.
        await _db.Container.Resolve<Oblatix.CyveTor.Server.Settings.Migrations.DefaultSettingsMigrationService>().MigrateAsync();
        var settings = _db.Container.Resolve<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("email.hostName", "127.0.0.1");
            updater.Update("email.fromAddress", "server@example.com");
            updater.Update("general.timeZone", "UTC");
            // The work time settings of the administration (no expected hours, no required presence).
            updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings(false, default, default));
            updater.SetWorkTimeExpectedWorkHours(new ExpectedWorkHoursSettings(false, 8));
            updater.SetWorkTimeCustomWorkTime([]);
            updater.SetEmailReportingReports([
                new EmailReportSettings("report-1", "Team", 0, null, IsDailySelected: daily, IsWeeklySelected: !daily, false, false,
                    ["boss@example.com"], [], TimeSpan.FromHours(8), "Summary", 0,
                    (DateTimeSeconds)new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc))
            ]);
            await updater.CommitAsync();
        }
        return settings;
    }

    [Fact]
    public async Task A_daily_team_report_is_mailed_once_a_day_when_its_time_has_come()
    {
        var settings = await SetUpReportAsync(daily: true);
        var sender = _db.Container.Resolve<ReportsEmailSender>();

        await sender.SendMailsAsync((DateTimeSeconds)new DateTime(2026, 3, 2, 7, 0, 0, DateTimeKind.Utc), default);
        Assert.Empty(_db.Mails.Sent);

        await sender.SendMailsAsync((DateTimeSeconds)new DateTime(2026, 3, 2, 8, 15, 0, DateTimeKind.Utc), default);
        var mail = Assert.Single(_db.Mails.Sent);
        Assert.Equal("boss@example.com", Assert.Single(mail.To).Address);
        Assert.StartsWith("Daily report - ", mail.Subject);
        Assert.Contains("Daily report for", mail.HtmlContent);

        var state = Assert.Single(settings.GetSnapshot().GetEmailReportingStateReports(TimeZoneInfo.Utc));
        Assert.Equal(new DateTime(2026, 3, 2, 8, 15, 0, DateTimeKind.Utc), (DateTime)state.DailyLastSentUtcTime!.Value);

        await sender.SendMailsAsync((DateTimeSeconds)new DateTime(2026, 3, 2, 8, 30, 0, DateTimeKind.Utc), default);
        Assert.Single(_db.Mails.Sent);

        await sender.SendMailsAsync((DateTimeSeconds)new DateTime(2026, 3, 3, 8, 15, 0, DateTimeKind.Utc), default);
        Assert.Equal(2, _db.Mails.Sent.Count);
    }

    [Fact]
    public async Task A_weekly_team_report_goes_out_after_the_week_also_without_activity()
    {
        await SetUpReportAsync(daily: false);

        await _db.Container.Resolve<ReportsEmailSender>().SendMailsAsync((DateTimeSeconds)new DateTime(2026, 3, 9, 8, 15, 0, DateTimeKind.Utc), default);

        var mail = Assert.Single(_db.Mails.Sent);
        Assert.StartsWith("Weekly report", mail.Subject);
        Assert.Contains("Weekly report for", mail.HtmlContent);
    }
}

