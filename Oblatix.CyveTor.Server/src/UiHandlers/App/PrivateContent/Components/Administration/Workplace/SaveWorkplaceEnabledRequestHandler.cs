/*
 * Saves whether the workplace feature is switched on. It follows the same steps as the other save
 * handlers: a permission check for EditWorktimeSettings, a choice of updater by multitenancy mode,
 * one setter call and then a commit.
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
public record SaveWorkplaceEnabledRequest(bool Enabled) : IRequest<Unit>;

public class SaveWorkplaceEnabledRequestHandler : IRequestHandler<SaveWorkplaceEnabledRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveWorkplaceEnabledRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveWorkplaceEnabledRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        // The updater is chosen before the using block because that block owns and disposes
        // whichever updater is returned.
        var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        using (updater)
        {
            // The flag is written exactly as sent, and the handler does not compare it with the
            // current value.
            updater.SetWorkplaceEnabled(request.Enabled);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
    }
}
