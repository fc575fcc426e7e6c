/*
 * Saves the default workplace chosen on the administration screen. The handler checks the
 * EditWorktimeSettings permission, opens a settings updater, sets the value and commits it. Its
 * UiRequest attribute limits the request record to authenticated users, and the permission check
 * inside Handle is a second, narrower gate.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

[UiRequest(UiRequestAccess.AuthenticatedUserRequired)]
public record SaveWorkplaceDefaultWorkplaceRequest(string DefaultWorkplace) : IRequest<Unit>;

public class SaveWorkplaceDefaultWorkplaceRequestHandler : IRequestHandler<SaveWorkplaceDefaultWorkplaceRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveWorkplaceDefaultWorkplaceRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveWorkplaceDefaultWorkplaceRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        // With multitenancy on, the plain updater is used; otherwise the global-scope updater is
        // requested instead.
        var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        // The using block disposes the updater whether the commit succeeds, throws or is
        // cancelled, and Unit.Value is returned only after the commit finishes.
        using (updater)
        {
            updater.SetDefaultWorkplace(request.DefaultWorkplace);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
    }
}
