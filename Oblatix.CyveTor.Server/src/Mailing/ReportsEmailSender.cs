/*
 * Sends scheduled timesheet report emails and records, per report, when each one was last
 * scheduled and sent. SendMailsAsync returns at once if mailing is disabled. With multitenancy on,
 * it runs the per-tenant pass once per user from the user database, inside a context scope built
 * for that user; otherwise it runs the pass once. The per-tenant pass does several things in
 * order. It builds mails for every report state key and every due period, sends them, and updates
 * the state list in memory. It then commits that list in a single settings update. Any exception
 * inside a pass is logged and ends only that pass.
 */
using System.Net.Mail;
using System.Text.Json;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Mailing;

public class ReportsEmailSender
{
    private readonly IMailSender                       _mailSender;
    private readonly GlobalAppSettings                 _appSettings;
    private readonly IUserDatabase                     _userDatabase;
    private readonly IMultitenancySettings             _multitenancySettings;
    private readonly ILogger<ReportsEmailSender>       _logger;
    private readonly ITenantAccessor                   _tenantAccessor;
    private readonly UserContextFactory                _userContextFactory;
    private readonly MailGenerator                     _mailGenerator;
    private readonly IUserContextScopeFactory          _userContextScopeFactory;
    private readonly ReportMailBuilder                 _reportMailBuilder;

    public ReportsEmailSender(
        IMailSender mailSender,
        GlobalAppSettings appSettings,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        ILogger<ReportsEmailSender> logger,
        ITenantAccessor tenantAccessor,
        UserContextFactory userContextFactory,
        MailGenerator mailGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        ReportMailBuilder reportMailBuilder
    )
    {
        _mailSender = mailSender;
        _appSettings = appSettings;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _logger = logger;
        _tenantAccessor = tenantAccessor;
        _userContextFactory = userContextFactory;
        _mailGenerator = mailGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _reportMailBuilder = reportMailBuilder;
    }

    /// <summary>
    /// utcNow is used for every due check, every report date and every sent stamp in this run, so
    /// all tenants in one call are evaluated against the same instant.
    /// </summary>
    public async Task SendMailsAsync(DateTimeSeconds utcNow, CancellationToken cancellationToken)
    {
        if (!_appSettings.GetSnapshot().GetMailingEnabled())
        {
            return;
        }

        if (_multitenancySettings.Enabled)
        {
            var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
            foreach (var user in allUsers)
            {
                var context = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

                // The per-tenant pass runs inside the scope built from this user's context. The
                // scope is disposed before the next user is processed. An exception from
                // CreateAsync is not caught here and ends the loop.
                using (_userContextScopeFactory.Create(context))
                {
                    await SendMailsForTenantAsync(utcNow, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        else
        {
            await SendMailsForTenantAsync(utcNow, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SendMailsForTenantAsync(DateTimeSeconds utcNow, CancellationToken cancellationToken)
    {
        try
        {
            // The state list is read once here, edited in memory after each send, and written back
            // once at the end. If the pass throws before the commit, none of its state changes are
            // saved.
            var settingsSnapshot = _appSettings.GetSnapshot();
            
            var states =
                settingsSnapshot.GetEmailReportingStateReports(settingsSnapshot.GetTimeZoneInfoOrLocal());
            
            var messagesWithReport =
                (await GenerateMailMessagesWithMailReportAsync(utcNow, cancellationToken).ConfigureAwait(false));
            
            foreach (var messageWithReport in messagesWithReport)
            {
                try
                {
                    await _mailSender.SendAsync(messageWithReport.Mail, false, cancellationToken).ConfigureAwait(false);
                }
                catch (MailSendException ex)
                {
                    _logger.LogError(ex, $"Error sending mail for tenant '{_tenantAccessor.Tenant.UserId}'.");

                    // When no recipient received the mail, the state is left unchanged. That
                    // period therefore stays due and is tried again on the next run. When at least
                    // one recipient received it, the state is still stamped, so the mail is not
                    // resent to anyone.
                    if (!ex.SuccessfullySentTo.Any())
                    {
                        continue;
                    }
                }

                var stateKey = messageWithReport.EmailReportToSend.StateKey;
                
                // SingleOrDefault throws when two states match the same key. The outer catch then
                // ends the whole tenant pass.
                var reportState = states.SingleOrDefault(s => s.IsMatch(messageWithReport.EmailReportToSend.StateKey));

                if (reportState is null)
                {
                    // A report with no saved state starts with every scheduled and sent time null.
                    reportState = new EmailReportStateSettings(stateKey.Id, stateKey.PersonalReportRecipientId, null, null, null, null, null, null, null, null);
                }

                // reportState comes from the current in-memory list, so stamps build up for the
                // same key. For example, a daily mail and then a weekly mail for one key leave
                // both the daily and weekly fields set.
                var updatedState = reportState;
                
                updatedState = SetMailReportSettingLastSavedDate(updatedState, messageWithReport.ReportPeriod, utcNow);
                
                // This drops the old entry for the key, appends the updated one and keeps the list
                // ordered by Id, so the list holds at most one entry per key.
                states = states
                    .Where(s => !s.IsMatch(updatedState.GetStateKey()))
                    .Append(updatedState)
                    .OrderBy(s => s.Id)
                    .ToArray();
            }

            // Multitenant installs write through the scoped updater and single-tenant installs
            // through the global-scope updater.
            using var updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

            // This runs even when nothing was sent, so the states are rewritten and committed on
            // every pass.
            updater.SetEmailReportingStateReports(states, settingsSnapshot.GetTimeZoneInfoOrLocal());

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error sending mails for tenant '{_tenantAccessor.Tenant.UserId}'.");
        }
    }

    /// <summary>
    /// Produces one entry per report, state key and due period, each holding the generated mails
    /// plus the key and period needed to stamp the state after sending.
    /// </summary>
    private async Task<MailMessagesWithMailReport[]> GenerateMailMessagesWithMailReportAsync(DateTimeSeconds utcNow, CancellationToken cancellationToken)
    {
        var allMailMessages = new List<MailMessagesWithMailReport>();

        var settingsSnapshot = _appSettings.GetSnapshot();
        var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();
        
        var emailReports = settingsSnapshot.GetEmailReportingReports();
        var emailReportStates = settingsSnapshot.GetEmailReportingStateReports(settingsSnapshot.GetTimeZoneInfoOrLocal());
        var fromEmailAddress = settingsSnapshot.GetFromMailAddress();
        var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();
        
        // Only users named as recipients in some report are loaded, with duplicate ids removed and
        // reports with null RecipientIds skipped.
        var allUsersInEmailReports = await _userDatabase.GetUsersAsync(
            cancellationToken: cancellationToken,
            userIds: emailReports.Where(e => e.RecipientIds is not null).SelectMany(e => e.RecipientIds!.MustNotBeNull("e.RecipientIds")).Distinct().ToArray()
        ).ConfigureAwait(false);
        
        // Users with a null or empty email are left out of the lookup that GetRecipients receives.
        var userEmailById = allUsersInEmailReports
            .Where(u => !string.IsNullOrEmpty(u.Email))
            .ToDictionary(u => u.UserId, u => u.Email.MustNotBeNull("u.Email"));

        foreach (var emailReportToSend in GetAllReportsToSend(emailReports))
        {
            // With no saved state for this key, GetPeriods measures from the report's
            // UpdatedUtcTime.
            var periods = GetPeriods(emailReportToSend.Settings, emailReportStates.SingleOrDefault(s => s.IsMatch(emailReportToSend.StateKey)), utcNow, timeZone, firstDayOfWeek);
            foreach (var mailReportPeriod in periods)
            {
                // The report date is today's date in the configured time zone, derived from
                // utcNow. A null view model produces no mail, so the state is not stamped and the
                // period is checked again on the next run.
                var viewModel = await _reportMailBuilder.BuildAsync(DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone)), emailReportToSend.Settings, emailReportToSend.StateKey.PersonalReportRecipientId, mailReportPeriod.Period, false, cancellationToken);

                if (viewModel is not null)
                {
                    var mailMessages = new MailMessagesWithMailReport(
                        _mailGenerator.GenerateMailMessages(
                            fromEmailAddress, 
                            emailReportToSend.Settings.GetRecipients(userEmailById).ToArray(),
                            viewModel),
                        emailReportToSend,
                        mailReportPeriod);
            
                    allMailMessages.Add(mailMessages);
                }
            }
        }

        return allMailMessages.ToArray();
    }

    /// <summary>
    /// Expands each report setting into one entry per state key. For example, a setting with three
    /// keys gives three entries that share the same settings.
    /// </summary>
    private static IEnumerable<EmailReportToSend> GetAllReportsToSend(EmailReportSettings[] emailReportSettings)
    {
        return emailReportSettings
            .SelectMany(
                emailReportSetting => emailReportSetting.GetStateKeys(), 
                (emailReportSetting, emailReportStateKey) => new EmailReportToSend(emailReportSetting, emailReportStateKey));
    }
    
    /// <summary>
    /// The period picks which scheduled and sent pair is replaced on the record copy. Any period
    /// other than the four handled throws ArgumentException, which ends the tenant pass.
    /// </summary>
    private EmailReportStateSettings SetMailReportSettingLastSavedDate(EmailReportStateSettings reportState, ReportPeriod reportPeriod, DateTime utcNow)
    {
        var nextScheduledUtcTime = (DateTimeSeconds)reportPeriod.NextScheduledUtcTime;
        var utcNowTime = (DateTimeSeconds)utcNow;
        
        return reportPeriod.Period switch
        {
            MailReportPeriod.Daily => reportState with { DailyLastScheduledUtcTime = nextScheduledUtcTime, DailyLastSentUtcTime = utcNowTime},
            MailReportPeriod.Weekly => reportState with { WeeklyLastScheduledUtcTime = nextScheduledUtcTime, WeeklyLastSentUtcTime = utcNowTime},
            MailReportPeriod.Monthly => reportState with { MonthlyLastScheduledUtcTime = nextScheduledUtcTime, MonthlyLastSentUtcTime = utcNowTime},
            MailReportPeriod.Annual => reportState with { YearlyLastScheduledUtcTime = nextScheduledUtcTime, YearlyLastSentUtcTime = utcNowTime},
            _ => throw new ArgumentException($"Invalid value: {reportPeriod.Period}", nameof(ReportPeriod.Period))
        };
    }
    
    /// <summary>
    /// For each selected frequency, a schedule is built at the report's time of day, and its next
    /// time is taken from the last scheduled time, or from UpdatedUtcTime if there is none. The
    /// period counts as due only if that time is strictly before utcNow. For example, if the daily
    /// schedule yields 08:00 today and the run is at 08:15, Daily is returned. Stamping 08:00 as
    /// the last scheduled time then becomes the starting point for the next check.
    /// </summary>
    private ReportPeriod[] GetPeriods(
        EmailReportSettings emailReport,
        EmailReportStateSettings? emailReportState, 
        DateTimeSeconds utcNow, 
        TimeZoneInfo timeZone, DayOfWeek firstDayOfWeek)
    {
        var result = new List<ReportPeriod>();

        if (emailReport.IsDailySelected)
        {
            var daily = new Schedule(ScheduleFrequency.Daily, null, null, null, TimeOnlyMinutes.FromTimeSpan(emailReport.TimeOfDay));
                
            var time = daily.GetNextScheduledUtcTime(emailReportState?.DailyLastScheduledUtcTime ?? emailReport.UpdatedUtcTime, utcNow, timeZone);
            
            if (time < utcNow)
            {
                result.Add(new ReportPeriod(MailReportPeriod.Daily, time));
            }
        }
        
        if (emailReport.IsWeeklySelected)
        {
            // Weekly reports are tied to the configured first day of the week.
            var weekly = new Schedule(ScheduleFrequency.Weekly, null, null, new HashSet<DayOfWeek> { firstDayOfWeek }, TimeOnlyMinutes.FromTimeSpan(emailReport.TimeOfDay));
            
            var time = weekly.GetNextScheduledUtcTime(emailReportState?.WeeklyLastScheduledUtcTime ?? emailReport.UpdatedUtcTime, utcNow, timeZone);
            
            if (time < utcNow)
            {
                result.Add(new ReportPeriod(MailReportPeriod.Weekly, time));
            }
        }

        if (emailReport.IsMonthlySelected)
        {
            // The monthly schedule is built with 1 in its third argument.
            var monthly = new Schedule(ScheduleFrequency.Monthly, null, 1, null, TimeOnlyMinutes.FromTimeSpan(emailReport.TimeOfDay));
            
            var time = monthly.GetNextScheduledUtcTime(emailReportState?.MonthlyLastScheduledUtcTime ?? emailReport.UpdatedUtcTime, utcNow, timeZone);
            
            if (time < utcNow)
            {
                result.Add(new ReportPeriod(MailReportPeriod.Monthly, time));
            }
        }

        if (emailReport.IsYearlySelected)
        {
            var yearly = new Schedule(ScheduleFrequency.Yearly, 1, 1, null, TimeOnlyMinutes.FromTimeSpan(emailReport.TimeOfDay));
            
            var time = yearly.GetNextScheduledUtcTime(emailReportState?.YearlyLastScheduledUtcTime ?? emailReport.UpdatedUtcTime, utcNow, timeZone);

            if (time < utcNow)
            {
                result.Add(new ReportPeriod(MailReportPeriod.Annual, time));
            }
        }

        return result.ToArray();
    }
}
