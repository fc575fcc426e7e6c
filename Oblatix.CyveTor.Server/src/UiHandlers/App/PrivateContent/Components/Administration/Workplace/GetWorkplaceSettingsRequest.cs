/*
 * Declares the admin-only request for workplace settings and the shape of its response. The
 * response holds whether the feature is enabled, the default workplace, rules that pair a rule
 * type and IP address with a workplace, and option lists for the UI.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace
{
    public record WorkplaceRuleSettingsModel(
        string RuleType,
        string IpAddress,
        string Workplace);

    /// <summary>
    /// Takes no parameters; access is restricted through the admin attribute.
    /// </summary>
    [UiRequestAttribute(UiRequestAccess.Admin)]
    public record GetWorkplaceSettingsRequest : IRequest<GetWorkplaceSettingsResponse>;

    public record GetWorkplaceSettingsResponse(
        bool Enabled,
        string DefaultWorkplace,
        WorkplaceRuleSettingsModel[] Rules,
        WorkplaceOptionItemModel[] DefaultWorkplaceOptions,
        WorkplaceOptionItemModel[] WorkplaceRuleWorkplaceOption,
        WorkplaceOptionItemModel[] WorkplaceRuleWorkplaceTypeOption);

}
