using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// The "workplace" settings: whether workplaces are tracked, the workplace of activities that no
/// rule matches, and the rules.
/// </summary>
public static class WorkplaceSettingsExtensions
{
    public const string EnabledKey = "workplace.enabled";
    public const string DefaultWorkplaceKey = "workplace.defaultWorkplace";
    public const string RulesKey = "workplace.rules";

    public static bool GetWorkplaceEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<bool?>(EnabledKey) ?? false;

    /// <summary>
    /// Office unless set.
    /// </summary>
    public static string GetDefaultWorkplace(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>(DefaultWorkplaceKey) is { Length: > 0 } workplace ? workplace : WorkplaceNames.Office;

    public static WorkplaceRuleSettings[] GetWorkplaceRules(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<WorkplaceRuleSettings>(RulesKey);

    public static WorkplaceSettings GetAllWorkplaceSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.GetWorkplaceEnabled(), snapshot.GetDefaultWorkplace(), snapshot.GetWorkplaceRules());

    public static void SetWorkplaceEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Update(EnabledKey, enabled);

    public static void SetDefaultWorkplace(this IGlobalAppSettingsUpdater updater, string defaultWorkplace) =>
        updater.Update(DefaultWorkplaceKey, defaultWorkplace);

    public static void SetWorkplaceRules(this IGlobalAppSettingsUpdater updater, WorkplaceRule[] rules) =>
        updater.Update(RulesKey, rules
            .Select(r => new WorkplaceRuleSettings(WorkplaceSettingsFormatter.FormatWorkplaceRuleType(r.RuleType), r.FormatIpAddress(), r.Workplace))
            .ToArray());
}
