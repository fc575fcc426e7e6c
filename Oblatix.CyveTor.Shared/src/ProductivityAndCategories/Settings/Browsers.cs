namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Recognises web browsers by their application group key (the process name, with or without a
/// path or ".exe"). Time in a browser is assigned by web site, not by application.
/// </summary>
public static class Browsers
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "iexplore", "opera", "brave", "vivaldi", "safari", "chromium",
        "google chrome", "microsoft edge", "arc", "yandex", "waterfox", "librewolf",
    };

    public static bool IsBrowser(string? groupKey)
    {
        if (string.IsNullOrWhiteSpace(groupKey))
            return false;

        var name = groupKey.Trim();
        var slash = name.LastIndexOfAny(new[] { '/', '\\' });
        if (slash >= 0)
            name = name[(slash + 1)..];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return Names.Contains(name);
    }
}
