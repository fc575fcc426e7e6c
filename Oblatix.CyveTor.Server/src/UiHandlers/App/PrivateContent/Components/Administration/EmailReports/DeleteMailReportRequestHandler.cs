/*
 * Deletes one email report, and its matching state entry, from application settings after checking
 * that the caller may edit email report settings. When multitenancy is enabled the handler uses a
 * tenant-scoped settings updater, and otherwise a global-scope one. It filters both lists by id,
 * writes them back and commits once. An empty id returns without touching settings.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(access: UiRequestAccess.ReadWrite)]
public record DeleteMailReportRequest(string MailReportId) : IRequest<Unit>;

public class DeleteMailReportRequestHandler(
    GlobalAppSettings appSettings,
    System.TimeProvider timeProvider,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings)
    : IRequestHandler<DeleteMailReportRequest, Unit>
{
    public async Task<Unit> Handle(DeleteMailReportRequest request, CancellationToken cancellationToken)
    {
        // The check runs before the empty-id shortcut, so it applies to every request.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);
        
        if(string.IsNullOrEmpty(request.MailReportId))
            return Unit.Value;
        
        EmailReportStateSettings[] currentEmailStates;
        EmailReportSettings[] currentEmailReports;
        
        using var updater = multitenancySettings.Enabled
            ? await appSettings.GetUpdaterAsync(cancellationToken)
            : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        {
            // Every report with this id is dropped, including duplicates; an unknown id writes the
            // list back unchanged.
            currentEmailReports = updater.GetEmailReportingReports().Where(r => r.Id != request.MailReportId).ToArray();
            updater.SetEmailReportingReports(currentEmailReports);

            // The same time zone is used to read and to write the state list, so the stored
            // entries are interpreted consistently.
            currentEmailStates = updater.GetEmailReportingStateReports(updater.GetTimeZoneInfoOrLocal())
                .Where(r => r.Id != request.MailReportId).ToArray();
            updater.SetEmailReportingStateReports(currentEmailStates, updater.GetTimeZoneInfoOrLocal());
            
            // Both list updates are persisted together through this single commit.
            await updater.CommitAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
