using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Users;

public static class TagShortcutSettingsExtensions
{
    public const string TaggingKeyShortcutsKey = "tagging.keyShortcuts";

    /// <summary>The tag key shortcuts of the settings' scope; none when nothing is set.</summary>
    public static TagShortcut[] GetTaggingKeyShortcuts(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<TagShortcut[]?>(TaggingKeyShortcutsKey) ?? [];

    /// <summary>Replaces the tag key shortcuts of the updater's scope.</summary>
    public static void SetTaggingKeyShortcuts(this IGlobalAppSettingsUpdater updater, TagShortcut[] shortcuts) =>
        updater.Update(TaggingKeyShortcutsKey, shortcuts);
}
