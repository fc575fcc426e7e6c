/*
 * Sends due timesheet reports by email. For each user it opens a user-context scope, reads the
 * reports and their saved sending state from the settings snapshot, and asks each report's
 * schedule for the next time after its last scheduled time. A due report is generated as a
 * temporary file, attached to a mail and sent. Its state is then rewritten and committed through a
 * settings updater. Failures are logged per report, so the other reports still run.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;

public class TimesheetReportEmailSender
{
	private readonly TimesheetReportFileGenerator _timesheetReportFileGenerator;
	private readonly TimesheetMailFactory _timesheetMailFactory;
	private readonly ILogger<TimesheetReportEmailSender> _logger;
	private readonly UserContextFactory _userContextFactory;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IMailSender _mailSender;
	private readonly IUserDatabase _userDatabase;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly TranslationCache _translationCache;

	public TimesheetReportEmailSender(TimesheetReportFileGenerator timesheetReportFileGenerator,
		TimesheetMailFactory timesheetMailFactory,
		IMailSender mailSender,
		GlobalAppSettings globalAppSettings,
		IUserDatabase userDatabase,
		ILogger<TimesheetReportEmailSender> logger,
		UserContextFactory userContextFactory,
		IUserContextScopeFactory userContextScopeFactory,
		TranslationCache translationCache)
	{
		_timesheetReportFileGenerator = timesheetReportFileGenerator;
		_timesheetMailFactory = timesheetMailFactory;
		_mailSender = mailSender;
		_globalAppSettings = globalAppSettings;
		_userDatabase = userDatabase;
		_logger = logger;
		_userContextFactory = userContextFactory;
		_userContextScopeFactory = userContextScopeFactory;
		_translationCache = translationCache;
	}

	public async Task SendScheduledReportsAsync(DateTimeSeconds utcNow, CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		foreach (var user in users)
		{
			var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

			using (_userContextScopeFactory.Create(userContext))
			{
				var snapshot = _globalAppSettings.GetSnapshot();

				var emailReportingStates = snapshot.GetEmailTimesheetReportingState();

				var emailReportingStatesByIds = emailReportingStates
					?.ToDictionary(e => e.Id, e => e);

				var timesheetReports = snapshot.GetEmailTimesheetReports();

				var timeZone = snapshot.GetTimeZoneInfoOrLocal();

				foreach (var emailTimesheetReport in timesheetReports ?? Array.Empty<TimesheetEmailReportSettings>())
				{
					try
					{
						// Null when this report has never been sent.
						var emailReportingState = emailReportingStatesByIds?.GetValueOrDefault(emailTimesheetReport.Id);

						var schedule = Schedule.CreateFromSettings(emailTimesheetReport.Schedule);

						// Counts from the last scheduled slot, or from the report's last update
						// time when it has never been sent.
						var nextUtcTime = schedule.GetNextScheduledUtcTime(
							emailReportingState?.LastReportScheduledUtcTime ?? emailTimesheetReport.UpdatedUtcTime,
							utcNow,
							timeZone);

						// Not yet due, so no mail is sent and the state does not change.
						if (nextUtcTime > utcNow)
						{
							continue;
						}

						var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);

						// The date passed as today is the scheduled slot converted to the
						// configured time zone, not the current date, so a late run still reports
						// the slot's period.
						await SendTimesheetMailAsync(
							emailTimesheetReport.CreateEmail(translation),
							TimeZoneInfo.ConvertTimeFromUtc(nextUtcTime, timeZone).ToDateOnly(),
							cancellationToken).ConfigureAwait(false);

						// Records the slot rather than utcNow as the scheduled time, so the next
						// computation continues from the slot; the actual send time is kept
						// separately.
						var newEmailReportingState = (emailReportingState ?? new TimesheetEmailReportingState(emailTimesheetReport.Id))
							with
						{
							LastReportScheduledUtcTime = nextUtcTime,
							LastReportSentUtcTime = utcNow,
						};

						// Drops this report's old entry by id and appends the new one, or starts a
						// one-item array if no states existed; later reports in this loop build on
						// the updated array.
						emailReportingStates = emailReportingStates
							?.Where(s => s.Id != emailReportingState?.Id)
							.Append(newEmailReportingState)
							.ToArray() ?? [newEmailReportingState];

						// Committed per report, so a report sent earlier keeps its saved state if
						// a later one fails.
						using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

						updater.SetEmailTimesheetReportingState(emailReportingStates);

						await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
					}
					catch (Exception e)
					{
						// When sending throws, the report's state is not committed, so it stays
						// due on the next run.
						_logger.LogError(e, e.Message);
					}
				}
			}
		}
	}

	public async Task SendTimesheetMailAsync(TimesheetEmail timesheetEmail, DateOnly today,
		CancellationToken cancellationToken)
	{
		// The report period is derived from the date-range type relative to today.
		var interval = timesheetEmail.Timesheet.DateRangeType
			.GetInterval(_globalAppSettings.GetSnapshot(), today);

		var fileName = await _timesheetReportFileGenerator.CreateTempReportFile(
			timesheetEmail.Timesheet,
			interval,
			timesheetEmail.Email.AttachmentType,
			cancellationToken);

		try
		{
			// A null file name sends the mail without an attachment.
			var attachment = fileName is not null
				? new Attachment
				{
					FileName = fileName,
					ContentType = timesheetEmail.Email.AttachmentType == ExportType.Csv
						? "text/plain"
						: "application/octet-stream",
					Name = $"Timesheet report{Path.GetExtension(fileName)}",
				}
				: null;

			var mail = await _timesheetMailFactory.Create(
				timesheetEmail.Email.Recipients,
				timesheetEmail.Name,
				timesheetEmail.Timesheet.DateRangeType,
				attachment,
				interval,
				Clock.DateTimeUtcNow(),
				cancellationToken);

			await _mailSender.SendAsync(mail, true, cancellationToken);
		}
		finally
		{
			//Delete the temp file
			if (fileName is not null)
			{
				// Runs in finally, so the temporary file is removed even if building or sending
				// the mail throws.
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
		}
	}
}
