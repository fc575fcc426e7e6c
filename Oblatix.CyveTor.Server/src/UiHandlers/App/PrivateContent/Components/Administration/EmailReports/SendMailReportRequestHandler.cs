/*
 * Sends one stored email report immediately on request. It looks the report up by Id in a settings
 * snapshot, resolves recipient user ids to email addresses, and passes the report and its selected
 * periods to the report mailer. An unknown Id returns without sending.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.ReadWrite)]
public record SendMailReportRequest(string MailReportId) : IRequest<Unit>;

public class SendMailReportRequestHandler : IRequestHandler<SendMailReportRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ReportMail _reportMail;
    private readonly IUserDatabase _userDatabase;

    public SendMailReportRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ReportMail reportMail,
        IUserDatabase userDatabase)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _reportMail = reportMail;
        _userDatabase = userDatabase;
    }

    public async Task<Unit> Handle(SendMailReportRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

        var snapshot = _appSettings.GetSnapshot();
        var mailReport = snapshot.GetEmailReportingReports()
            .SingleOrDefault(mr => mr.Id == request.MailReportId);

        // The date is taken in the configured time zone, or local time as a fallback, so a report
        // sent just after midnight UTC can still fall on the previous local day.
        var currentDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, snapshot.GetTimeZoneInfoOrLocal()));
        if (mailReport == null!)
        {
            return Unit.Value;
        }

        // When RecipientIds is set, each distinct user is loaded and only users with a non-empty
        // email are kept, mapped from user id to email. Otherwise the map is empty, and only
        // recipients that GetRecipients can resolve without it are included.
        var userEmailsByUserId = mailReport.RecipientIds is not null
            ? (await _userDatabase.GetUsersAsync(cancellationToken,
                mailReport.RecipientIds.MustNotBeNull().Distinct().ToArray()).ConfigureAwait(false))
            .Where(u => !String.IsNullOrEmpty(u.Email))
            .ToDictionary(u => u.UserId, u => u.Email.MustNotBeNull())
            : new Dictionary<int, string>();

        // All recipient addresses are joined into one newline-separated string.
        await _reportMail.SendAsync(currentDate, mailReport, true, String.Join("\n", mailReport.GetRecipients(userEmailsByUserId)), cancellationToken,
            GetReportPeriods(mailReport).ToArray());

        return Unit.Value;
    }

    /// <summary>
    /// Yields the selected periods from longest to shortest, Annual, Monthly, Weekly, then Daily,
    /// so a report with none selected yields an empty array.
    /// </summary>
    private static IEnumerable<MailReportPeriod> GetReportPeriods(EmailReportSettings mailReport)
    {
        if (mailReport.IsYearlySelected)
        {
            yield return MailReportPeriod.Annual;
        }

        if (mailReport.IsMonthlySelected)
        {
            yield return MailReportPeriod.Monthly;
        }

        if (mailReport.IsWeeklySelected)
        {
            yield return MailReportPeriod.Weekly;
        }

        if (mailReport.IsDailySelected)
        {
            yield return MailReportPeriod.Daily;
        }
    }
}
