namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A key that tags the selected activities with a tag combination, as the web app's day view
/// sends and shows it.
/// </summary>
public class TagKeyShortcut
{
    public char Key { get; set; }
    public string? TagCombination { get; set; }

    /// <summary>A letter or digit key with a tag combination to apply.</summary>
    public bool IsValid() => char.IsLetterOrDigit(Key) && !string.IsNullOrWhiteSpace(TagCombination);
}
