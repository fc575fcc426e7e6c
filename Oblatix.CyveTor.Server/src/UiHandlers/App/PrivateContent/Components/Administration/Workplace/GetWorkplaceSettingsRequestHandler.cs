/*
 * Answers the load request for the workplace settings screen. It first checks the
 * EditWorktimeSettings permission, then reads one settings snapshot. From it, it builds a single
 * response: the enabled flag, the default workplace, the saved rules and three fixed option lists.
 * All settings values come from that one snapshot, so they agree with each other. The work is
 * synchronous and is returned through Task.FromResult.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

public class GetWorkplaceSettingsRequestHandler : IRequestHandler<GetWorkplaceSettingsRequest, GetWorkplaceSettingsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public GetWorkplaceSettingsRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Task<GetWorkplaceSettingsResponse> Handle(GetWorkplaceSettingsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditWorktimeSettings);
        var snapshot = _appSettings.GetSnapshot();

        return Task.FromResult(new GetWorkplaceSettingsResponse(
            snapshot.GetWorkplaceEnabled(),
            snapshot.GetDefaultWorkplace(),
            snapshot.GetWorkplaceRules().Select(sr => new WorkplaceRuleSettingsModel(sr.RuleType, sr.IpAddress, sr.Workplace)).ToArray(),
            WorkplaceUiSettingsOptionValues.DefaultWorkplaceOptions.Select(ToModel).ToArray(),
            WorkplaceUiSettingsOptionValues.RuleWorkplaceOption.Select(ToModel).ToArray(),
            WorkplaceUiSettingsOptionValues.RuleWorkplaceTypeOption.Select(ToModel).ToArray()
        ));
    }

    private static WorkplaceOptionItemModel ToModel(WorkplaceOptionItem item)
    {
        return new WorkplaceOptionItemModel(item.Id, item.TranslationKey);
    }

}
