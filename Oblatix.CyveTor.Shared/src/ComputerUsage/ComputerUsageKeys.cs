namespace Oblatix.CyveTor.Shared.ComputerUsage;

/// <summary>
/// The group keys of computer usage timelines (what the computer was doing), with their English
/// display names and colors; a translation may name them otherwise under the same keys.
/// </summary>
public static class ComputerUsageKeys
{
    public const string Active = "Active";
    public const string Idle = "Idle";
    public const string Locked = "Locked";
    public const string Off = "Off";

    public static readonly string[] All = [Active, Idle, Locked, Off];

    private static readonly Dictionary<string, (string DisplayName, string Color)> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        [Active] = ("Active", "#4CAF50"),
        [Idle] = ("Idle", "#FFC107"),
        [Locked] = ("Locked", "#9E9E9E"),
        [Off] = ("Off", "#607D8B"),
    };

    /// <summary>The English name of a key; an unknown key is its own name.</summary>
    public static string GetDisplayName(string key) => Keys.TryGetValue(key, out var value) ? value.DisplayName : key;

    /// <summary>The color ("#RRGGBB") of a key; null for an unknown key.</summary>
    public static string? GetColor(string key) => Keys.TryGetValue(key, out var value) ? value.Color : null;
}
