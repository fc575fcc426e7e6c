using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// A user's own auto tag settings, kept in a private timeline property (not shown to others): the
/// auto tags the user has switched off for themself.
/// </summary>
public record AutoTagPrivateSettings(string[] DisabledAutoTagIds)
{
    public static AutoTagPrivateSettings Default { get; } = new([]);

    /// <summary>The settings of the JSON text; null for empty or unreadable text.</summary>
    public static AutoTagPrivateSettings? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var settings = JsonConvert.DeserializeObject<AutoTagPrivateSettings>(json, JsonSettings.Default);
            return settings == null ? null : settings with { DisabledAutoTagIds = settings.DisabledAutoTagIds ?? [] };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string ToJson() => JsonConvert.SerializeObject(this, JsonSettings.Default);
}
