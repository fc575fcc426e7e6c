namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A tag key shortcut as the settings store keeps it (a user's "tagging.keyShortcuts").
/// </summary>
public record TagShortcut(char Key, string? TagCombination)
{
    public static TagShortcut FromTagKeyShortcut(TagKeyShortcut shortcut) => new(shortcut.Key, shortcut.TagCombination);

    public static TagKeyShortcut ToTagKeyShortcut(TagShortcut shortcut) => new() { Key = shortcut.Key, TagCombination = shortcut.TagCombination };
}
