using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// The auto tag settings as applied for one user: the enabled auto tags that the private settings
/// do not switch off (with <see cref="AutoTagServiceOptions.OnlyAutoTagCheckInOut"/>, only those
/// with a rule on computer usage), and the timelines their rules read.
/// </summary>
public class ClientAutoTagSettings
{
    public ClientAutoTagSettings(AutoTagSettings settings, AutoTagPrivateSettings privateSettings, AutoTagServiceOptions options)
    {
        Settings = settings;
        PrivateSettings = privateSettings;
        Options = options;
        ActiveAutoTags = settings.AutoTags
            .Where(a => a.IsEnabled && !privateSettings.DisabledAutoTagIds.Contains(a.Id))
            .Where(a => !options.OnlyAutoTagCheckInOut
                        || a.Rules.Any(r => string.Equals(r.Timeline?.SchemaName, Timeline.TimelineTypes.ComputerUsage, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    public AutoTagSettings Settings { get; }
    public AutoTagPrivateSettings PrivateSettings { get; }
    public AutoTagServiceOptions Options { get; }

    /// <summary>The auto tags that act, in the order of the settings.</summary>
    public AutoTag[] ActiveAutoTags { get; }

    /// <summary>
    /// The keys, among <paramref name="availableTimelineKeys"/>, of the timelines a rule reads: its
    /// global timeline key, or else the timelines of its schema (<paramref name="getSchemaTimelineKeys"/>);
    /// every available timeline for a rule without a timeline.
    /// </summary>
    public static string[] GetRuleTimelineKeys(AutoTagRule rule, IReadOnlySet<string> availableTimelineKeys, Func<AutoTagRuleTimeline, string[]> getSchemaTimelineKeys)
    {
        if (rule.Timeline == null)
            return availableTimelineKeys.ToArray();
        var keys = rule.Timeline.IsSingleTimeline ? [rule.Timeline.TimelineKey!] : getSchemaTimelineKeys(rule.Timeline);
        return keys.Where(availableTimelineKeys.Contains).ToArray();
    }

    /// <summary>
    /// The keys, each once and all among <paramref name="availableTimelineKeys"/>, of the timelines
    /// whose activities the active auto tags need: those their rules read, and the tag timeline
    /// when the user's tags are copied (a rule without a timeline does not read the tag timeline).
    /// </summary>
    public string[] GetDependentTimelineKeys(IReadOnlySet<string> availableTimelineKeys, string? tagTimelineKey, Func<AutoTagRuleTimeline, string[]> getSchemaTimelineKeys)
    {
        var sourceKeys = tagTimelineKey == null ? availableTimelineKeys : availableTimelineKeys.Where(k => k != tagTimelineKey).ToHashSet();
        var keys = ActiveAutoTags
            .SelectMany(a => a.Rules)
            .SelectMany(r => GetRuleTimelineKeys(r, sourceKeys, getSchemaTimelineKeys))
            .ToList();
        if (Settings.CopyTagsToAutoTags && tagTimelineKey != null && availableTimelineKeys.Contains(tagTimelineKey))
            keys.Add(tagTimelineKey);
        return keys.Distinct().ToArray();
    }
}
