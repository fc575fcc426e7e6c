/*
 * Sends one email report from the report settings on demand, after checking the
 * EditEmailReportsSettings permission. It finds the report by id in a settings snapshot and works
 * out today's date in the configured time zone. It resolves the recipient ids to email addresses
 * through the user database. It passes all of this, with the selected report periods, to
 * ReportMail.SendAsync.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Public)]
public record SendMailReportRequest(string MailReportId) : IRequest<Unit>;

public class SendMailReportRequestHandler :
    IRequestHandler<SendMailReportRequest, Unit>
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
        var mailReport =
            snapshot.GetEmailReportingReports().SingleOrDefault(a => a.Id == request.MailReportId);

        // The date is taken in the configured time zone, or local time, so shortly after midnight
        // there it can be a day ahead of the UTC date.
        var currentDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
            snapshot.GetTimeZoneInfoOrLocal()));

        // An unknown id ends the request with no mail sent and no error returned.
        if (mailReport == null)
        {
            //Unexisting report requested
            return Unit.Value;
        }

        // Duplicate ids are removed before the lookup and users without an email are dropped, so
        // the map goes from user id to address. A null RecipientIds gives an empty map.
        var recipientEmails = mailReport.RecipientIds is null
            ? new Dictionary<int, string>()
            : (await _userDatabase.GetUsersAsync(cancellationToken,
                    mailReport.RecipientIds!.MustNotBeNull("mailReport.RecipientIds").Distinct()
                        .ToArray()).ConfigureAwait(false))
                .Where(a => !string.IsNullOrEmpty(a.Email))
                .ToDictionary(
                    u => u.UserId,
                    u => u.Email!.MustNotBeNull("u.Email")
                );

        await _reportMail.SendAsync(currentDate, mailReport, true,
            string.Join("\n", mailReport.GetRecipients(recipientEmails)), cancellationToken,
            GetReportPeriods(mailReport).ToArray());

        return Unit.Value;
    }

    /// <summary>
    /// Yields the selected periods in the fixed order Annual, Monthly, Weekly, Daily. For example,
    /// monthly and daily selected gives [Monthly, Daily], and nothing selected gives an empty
    /// array.
    /// </summary>
    private static IEnumerable<MailReportPeriod> GetReportPeriods(EmailReportSettings a)
    {
        if (a.IsYearlySelected)
            yield return MailReportPeriod.Annual;

        if (a.IsMonthlySelected)
            yield return MailReportPeriod.Monthly;

        if (a.IsWeeklySelected)
            yield return MailReportPeriod.Weekly;

        if (a.IsDailySelected)
            yield return MailReportPeriod.Daily;
    }
}
