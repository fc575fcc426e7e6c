/*
 * Handles the UI request that enables or disables half-day leave. After the
 * EditLeaveApprovalSettings permission check, it uses the multitenancy setting to choose a
 * settings updater. It then sets the half-day flag on that updater and commits inside a using
 * block.
 */
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveSettings;

[UiRequest(UiRequestAccess.Private)]
public record SaveUserCanTakeHalfDayLeaveRequest(bool Enabled) : IRequest<Unit>;

public class SaveUserCanTakeHalfDayLeaveRequestHandler
    : IRequestHandler<SaveUserCanTakeHalfDayLeaveRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveUserCanTakeHalfDayLeaveRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveUserCanTakeHalfDayLeaveRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        IGlobalAppSettingsUpdater updater;
        // With multitenancy on, the updater comes from GetUpdaterAsync; otherwise the global-scope
        // updater is used, as in the other leave settings handlers.
        if (_multitenancySettings.Enabled)
        {
            updater = await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        }

        // The using block disposes whichever updater was chosen, including when
        // SetHalfDayLeaveEnabled or CommitAsync throws.
        using (updater)
        {
            updater.SetHalfDayLeaveEnabled(request.Enabled);
            
            // Unlike the other two settings handlers, this commit observes the request's
            // cancellation token.
            await updater.CommitAsync(cancellationToken);

            return Unit.Value;
        }
    }
}
