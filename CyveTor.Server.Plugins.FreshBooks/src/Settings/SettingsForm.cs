/*
 * Groups the FreshBooks sync options and the chosen SettingsBusiness into one immutable record.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Settings;

public record SettingsForm(
    string StartingTags,
    bool ShowCompleted,
    int? CompletedWithinDays,
    bool Assigned,
    bool ShowClientInTag,
    bool SyncToFreshBooks,
    SettingsBusiness SelectedBusiness
);
