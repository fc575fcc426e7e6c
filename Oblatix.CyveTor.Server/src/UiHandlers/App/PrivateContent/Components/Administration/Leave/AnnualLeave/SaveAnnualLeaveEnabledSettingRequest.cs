/*
 * Saves the annual leave allowance on/off setting after checking that the caller may edit leave.
 * The updater comes from the normal scope when multitenancy is enabled and from the global scope
 * otherwise. The value is written and committed inside a using block, so the updater is disposed
 * afterwards.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest]
public record SaveAnnualLeaveEnabledSettingRequest(bool Enabled) : IRequest<Unit>;

public class SaveAnnualLeaveEnabledSettingRequestHandler : IRequestHandler<SaveAnnualLeaveEnabledSettingRequest, Unit>
{
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _appSettings;

    public SaveAnnualLeaveEnabledSettingRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings, GlobalAppSettings appSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _appSettings = appSettings;
    }

    public async Task<Unit> Handle(SaveAnnualLeaveEnabledSettingRequest request, CancellationToken cancellationToken)
    {
        // The check runs before any settings are loaded, so nothing is read or written if it
        // fails.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        using (updater)
        {
            // True is passed through as true, but false is passed as null rather than false.
            updater.SetAnnualLeaveAllowanceEnabled(request.Enabled == true ? request.Enabled : null);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
