using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

/// <summary>
/// The workplace settings: "workplace.enabled", "workplace.default", "workplace.rules".
/// </summary>
public static class WorkplaceAppSettingsExtensions
{
    public static bool GetWorkplaceEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("workplace.enabled");

    public static void SetWorkplaceEnabled(this IGlobalAppSettingsUpdater updater, bool value) => updater.Update("workplace.enabled", value);

    /// <summary>
    /// The workplace of the devices that no rule matches, or null.
    /// </summary>
    public static string? GetDefaultWorkplace(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string?>("workplace.default");

    public static void SetDefaultWorkplace(this IGlobalAppSettingsUpdater updater, string? value) => updater.Update("workplace.default", value);

    /// <summary>
    /// The rules in their order; none when none are stored.
    /// </summary>
    public static WorkplaceRule[] GetWorkplaceRules(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetArray<WorkplaceRule>("workplace.rules");

    /// <summary>
    /// Replaces the whole list of rules.
    /// </summary>
    public static void SetWorkplaceRules(this IGlobalAppSettingsUpdater updater, WorkplaceRule[] value) => updater.Update("workplace.rules", value);

    /// <summary>
    /// All workplace settings, as sent to the clients; null when nothing is stored.
    /// </summary>
    public static WorkplaceSettings? GetAllWorkplaceSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get("workplace") is null
            ? null
            : new WorkplaceSettings(snapshot.GetWorkplaceEnabled(), snapshot.GetDefaultWorkplace(), snapshot.GetWorkplaceRules());
}
