/*
 * A positional record holding the Harvest settings form's six values, compared by value.
 */
namespace CyveTor.Server.Plugins.Harvest.Settings;

public record SettingsForm(
    string StartingTags,
    bool ShowCompleted,
    int? CompletedWithinDays,
    bool Assigned,
    bool SyncToHarvest,
    bool GroupTimeEntriesByDay);
