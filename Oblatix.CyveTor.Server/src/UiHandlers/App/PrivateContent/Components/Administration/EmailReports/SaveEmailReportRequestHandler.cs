/*
 * Creates or replaces one email report rule and keeps its per-recipient state records in step with
 * it. After the permission check and validation, it opens a settings updater and builds the new
 * report. For each state key of the new report it reuses the matching old state or creates a blank
 * one. It then swaps the report and its states into the stored lists, sorted by Id, and commits
 * both together.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public class SaveEmailReportRequestHandler : IRequestHandler<SaveEmailReportRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;

    public SaveEmailReportRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings,
        IUserAccessor userAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
    }

    public async Task<Unit> Handle(SaveEmailReportRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

        // Validation runs before any settings are opened, so a rejected request changes nothing.
        if (!ValidateMailReportParams(request))
        {
            throw new ArgumentValidationException("Mailing rule validation failed.");
        }

        IGlobalAppSettingsUpdater updater;
        // With multitenancy the updater comes from GetUpdaterAsync, otherwise from the global
        // scope. Both calls and the commit use CancellationToken.None, so the request's token
        // cannot stop the read-modify-commit partway.
        if (_multitenancySettings.Enabled)
        {
            updater = await _appSettings.GetUpdaterAsync(CancellationToken.None);
        }
        else
        {
            updater = await _appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        }

        using (updater)
        {
            var mailReports = updater.GetEmailReportingReports();
            var mailReportStates = updater.GetEmailReportingStateReports(updater.GetTimeZoneInfoOrLocal());

            // A supplied Id that matches no stored report is dropped silently rather than being
            // saved as a new report. Only a null Id creates one.
            if (request.MailReportId is not null &&
                mailReports.All(mr => mr.Id != request.MailReportId))
            {
                // This is kind of weird, but can apparently happen theoretically when occurrence scheduler saved one of the mail reports
                // and the save mail reports page at the same time.
                return Unit.Value;
            }

            // A null Id gets a new GUID. A TeamId of 0 is stored as null. A UserId of 0, or any
            // UserId while multitenancy is on, becomes the current user's id. Duplicate recipients
            // are removed, and StartTime must parse as a TimeSpan or the call throws.
            var mailReport = new EmailReportSettings(
                request.MailReportId ?? Guid.NewGuid().ToString(),
                EmailReportRecipientTypeFormatter.FormatEmailReportRecipientType(EmailReportRecipientTypeFormatter.FromResponseEnum(request.Type)),

                request.TeamId == 0 ? null : request.TeamId,
                request.UserId == 0 || _multitenancySettings.Enabled ? _userAccessor.User.UserId : request.UserId,
                request.IsDailySelected,
                request.IsWeeklySelected,
                request.IsMonthlySelected,
                request.IsAnnualSelected,
                request.Recipients.Distinct().ToArray(),
                request.RecipientIds?.Distinct().ToArray(),
                TimeSpan.Parse(request.StartTime),
                EmailReportTypeFormatter.FormatMailReportType(EmailReportTypeFormatter.FromResponseEnum(request.EmailReportType)),
                request.OvertimeThreshold,
                (DateTimeSeconds)DateTime.UtcNow);

            // Only the states of this report are indexed by state key. Keys are expected to be
            // unique, otherwise ToDictionary throws.
            var existingEmailReportStatesByStateKey = mailReportStates
                .Where(s => s.Id == mailReport.Id)
                .ToDictionary(s => s.GetStateKey());

            // A key that already had a state keeps it unchanged. A new key gets a state built from
            // its Id and PersonalReportRecipientId, with all other fields at their defaults. Old
            // states whose keys are no longer produced are dropped by the filter below.
            var newStates = mailReport.GetStateKeys().Select(sk =>
                    existingEmailReportStatesByStateKey.TryGetValue(sk, out var s)
                    ? s
                    : new EmailReportStateSettings(
                        sk.Id,
                        sk.PersonalReportRecipientId,
                        default,
                        default,
                        default,
                        default,
                        default,
                        default,
                        default,
                        default
                    ))
                .ToArray();

            // The old entry with the same Id is removed and the new one appended, so the list
            // holds exactly one report per Id, ordered by Id.
            var reports = mailReports
                .Where(r => r.Id != mailReport.Id)
                .Append(mailReport)
                .OrderBy(r => r.Id)
                .ToArray();

            var states = mailReportStates
                .Where(s => s.Id != mailReport.Id)
                .Concat(newStates)
                .OrderBy(s => s.Id)
                .ToArray();

            updater.SetEmailReportingReports(reports);
            // States are written with the same time zone used to read them above.
            updater.SetEmailReportingStateReports(states, updater.GetTimeZoneInfoOrLocal());

            await updater.CommitAsync(CancellationToken.None);
            return Unit.Value;
        }
    }

    /// <summary>
    /// Passes when at least one period is selected and Recipients is non-empty or RecipientIds is
    /// not empty. A null RecipientIds compares as not equal to 0, so it also satisfies the
    /// recipient half.
    /// </summary>
    private bool ValidateMailReportParams(SaveEmailReportRequest request)
    {
        return (request == null!
                || request.IsDailySelected
                || request.IsWeeklySelected
                || request.IsMonthlySelected
                || request.IsAnnualSelected)
               && (request.Recipients.Length != 0 || request.RecipientIds?.Length != 0);
    }
}
