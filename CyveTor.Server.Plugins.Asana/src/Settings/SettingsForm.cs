/*
 * Immutable record of settings-form values: closed filters, assignment, tags, workspace.
 */
namespace CyveTor.Server.Plugins.Asana.Settings;

public record SettingsForm(
    bool? ShowClosed,
    int? ClosedWithinDays,
    bool Assigned,
    string StartingTags,
    string SelectedWorkspace);
