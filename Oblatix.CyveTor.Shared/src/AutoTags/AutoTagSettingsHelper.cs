using Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;
using Oblatix.CyveTor.Shared.AutoTags.Dto.Export;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// The auto tag settings kept as properties of a user's auto tag timeline: the settings as JSON in
/// the public property <see cref="SettingsPropertyName"/> (clients read it), the private settings
/// in <see cref="PrivateSettingsPropertyName"/>.
/// </summary>
public static class AutoTagSettingsHelper
{
    public const string SettingsPropertyName = "autoTagSettings";
    public const string PrivateSettingsPropertyName = "autoTagPrivateSettings";

    public static AutoTagSettings CreateDefault() => AutoTagSettings.Default with { AutoTags = [] };

    /// <summary>
    /// The property update that stores <paramref name="settings"/>, against the timeline's current
    /// properties: empty when they hold the same settings already.
    /// </summary>
    public static TimelinePropertyUpdates CreateAutoTagSettingsPropertyUpdate(AutoTagSettings settings, IEnumerable<TimelineProperty> currentProperties)
    {
        var json = settings.CreateExportSettingsDto().Serialize();
        var current = currentProperties.FirstOrDefault(p => p.Name == SettingsPropertyName);
        if (current?.Value == json)
            return TimelinePropertyUpdates.Empty;
        return TimelinePropertyUpdates.Empty.Set(SettingsPropertyName, json, json.GetHashAsBase64String(), isPublic: true);
    }

    /// <summary>The timeline's auto tag settings; null when it has none (or they can't be read).</summary>
    public static AutoTagSettings? GetAutoTagSettings(this Timeline timeline) =>
        timeline.Properties.TryGetValue(SettingsPropertyName, out var property)
            ? ExportAutoTagSettingsDto.FromJson(property.Value)?.CreateSettings()
            : null;

    /// <summary>The timeline's private auto tag settings; null when it has none.</summary>
    public static AutoTagPrivateSettings? GetAutoTagPrivateSettings(this Timeline timeline) =>
        timeline.Properties.TryGetValue(PrivateSettingsPropertyName, out var property)
            ? AutoTagPrivateSettings.FromJson(property.Value)
            : null;
}
