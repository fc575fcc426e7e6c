/*
 * Holds the fixed option lists that the workplace settings screen offers, each pairing a value
 * with a dotted text key.
 */
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Workplace;

public class WorkplaceUiSettingsOptionValues
{
    public static WorkplaceOptionItem[] DefaultWorkplaceOptions =
    [
        new WorkplaceOptionItem("Office", "administration.workplace.office"), 
        new WorkplaceOptionItem("Remote", "administration.workplace.remote")
    ];
    
    /// <summary>
    /// This field refers to the same array object as the default options, so changing an element
    /// through either field changes both.
    /// </summary>
    public static WorkplaceOptionItem[] RuleWorkplaceOption = DefaultWorkplaceOptions;

    public static WorkplaceOptionItem[] RuleWorkplaceTypeOption =
    [
        new WorkplaceOptionItem(WorkplaceSettingsFormatter.FormatWorkplaceRuleType(WorkplaceRuleType.ExternalIp), "administration.workplace.externalIp"),
        new WorkplaceOptionItem(WorkplaceSettingsFormatter.FormatWorkplaceRuleType(WorkplaceRuleType.LocalIp), "administration.workplace.localIp")
    ];
}
