namespace CyveTor.Server.Plugins.Scoro.Settings;

/// <summary>
/// The sync options as submitted from the settings form.
/// </summary>
public record SettingsForm(string StartingTags, bool ShowResolved, int? ResolvedWithinDays, bool Assigned, bool SyncToScoro);
