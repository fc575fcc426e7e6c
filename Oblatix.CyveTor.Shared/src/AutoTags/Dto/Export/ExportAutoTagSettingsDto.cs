using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.AutoTags.Dto.Export;

/// <summary>
/// Auto tag settings as JSON: the form users export and import, and the form they are stored in.
/// Colors are "#AARRGGBB", times UTC, enums by name.
/// </summary>
public class ExportAutoTagSettingsDto
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public ExportAutoTagDto[]? AutoTags { get; set; }
    public int? AutoFillInSeconds { get; set; }
    public bool CopyTagsToAutoTags { get; set; }
    public bool MarkConjecture { get; set; }
    public bool MatchFirst { get; set; }
    public bool AppendRuleData { get; set; }
    public JObject? Other { get; set; }

    private static readonly JsonSerializerSettings SerializerSettings = CreateSerializerSettings();

    public static ExportAutoTagSettingsDto Create(AutoTagSettings settings) =>
        new()
        {
            AutoTags = settings.AutoTags.Select(ExportAutoTagDto.Create).ToArray(),
            AutoFillInSeconds = settings.AutoFillInSeconds,
            CopyTagsToAutoTags = settings.CopyTagsToAutoTags,
            MarkConjecture = settings.MarkConjecture,
            MatchFirst = settings.MatchFirst,
            AppendRuleData = settings.AppendRuleData,
            Other = ToJObject(settings.Other),
        };

    /// <summary>
    /// The settings of an export; null for empty text, text that is not a JSON object of this form,
    /// or a version newer than this one.
    /// </summary>
    public static ExportAutoTagSettingsDto? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var dto = JsonConvert.DeserializeObject<ExportAutoTagSettingsDto>(json, SerializerSettings);
            return dto == null || dto.Version > CurrentVersion ? null : dto;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public string Serialize() => JsonConvert.SerializeObject(this, SerializerSettings);

    /// <summary>The settings; auto tags without an id or rules without a timeline schema are left out.</summary>
    public AutoTagSettings CreateSettings() =>
        new(
            (AutoTags ?? []).Where(a => a != null && !string.IsNullOrEmpty(a.Id)).Select(a => a.CreateAutoTag()).ToArray(),
            AutoFillInSeconds,
            CopyTagsToAutoTags,
            MarkConjecture,
            MatchFirst,
            AppendRuleData,
            ToReadOnly(Other));

    private static JsonSerializerSettings CreateSerializerSettings()
    {
        var settings = JsonSettings.Create();
        settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
        settings.DateParseHandling = DateParseHandling.DateTime;
        settings.NullValueHandling = NullValueHandling.Ignore;
        return settings;
    }

    internal static JObject? ToJObject(ReadOnlyJsonObject? other) =>
        other == null || other.Count == 0 ? null : JObject.Parse(other.ToJson());

    internal static ReadOnlyJsonObject ToReadOnly(JObject? other) =>
        other == null ? new ReadOnlyJsonObject() : ReadOnlyJsonObject.Parse(other.ToString(Formatting.None)) ?? new ReadOnlyJsonObject();
}

public class ExportAutoTagDto
{
    public string Id { get; set; } = null!;
    public string? Name { get; set; }
    public string? Notes { get; set; }
    public bool IsBillable { get; set; }
    public string? Color { get; set; }
    public ExportAutoTagRuleDto[]? Rules { get; set; }
    /// <summary>"Regular", "Absorb", "Append" or "Prepend" (written by value, as the aliases share values).</summary>
    public string? AutoTagType { get; set; }
    public ApplyTo ApplyTo { get; set; }
    public string[]? ApplyToTheseAutoTags { get; set; }
    public bool IsEnabled { get; set; } = true;
    public JObject? Other { get; set; }

    public static ExportAutoTagDto Create(AutoTag autoTag) =>
        new()
        {
            Id = autoTag.Id,
            Name = autoTag.Name,
            Notes = autoTag.Notes,
            IsBillable = autoTag.IsBillable,
            Color = "#" + unchecked((uint)autoTag.Color).ToString("X8"),
            Rules = autoTag.Rules.Select(ExportAutoTagRuleDto.Create).ToArray(),
            AutoTagType = TypeName(autoTag.AutoTagType),
            ApplyTo = autoTag.ApplyTo,
            ApplyToTheseAutoTags = autoTag.ApplyToTheseAutoTags,
            IsEnabled = autoTag.IsEnabled,
            Other = ExportAutoTagSettingsDto.ToJObject(autoTag.Other),
        };

    private static string TypeName(AutoTagType type) =>
        type switch
        {
            AutoTags.AutoTagType.Absorb => "Absorb",
            AutoTags.AutoTagType.Append => "Append",
            AutoTags.AutoTagType.Prepend => "Prepend",
            _ => "Regular",
        };

    /// <summary>An unknown type reads as Regular.</summary>
    public AutoTag CreateAutoTag() =>
        new(
            Id,
            Name ?? string.Empty,
            Notes,
            IsBillable,
            ColorHelper.ToArgb(Color),
            (Rules ?? []).Where(r => r != null).Select(r => r.CreateRule()).ToArray(),
            Enum.TryParse<AutoTagType>(AutoTagType, ignoreCase: true, out var type) && Enum.IsDefined(type) ? type : AutoTags.AutoTagType.Regular,
            ApplyTo,
            ApplyToTheseAutoTags ?? [],
            IsEnabled,
            ExportAutoTagSettingsDto.ToReadOnly(Other));
}

public class ExportAutoTagRuleDto
{
    public string? Id { get; set; }
    public ExportAutoTagRuleTimelineDto? Timeline { get; set; }
    public bool IsGroupKey { get; set; }
    public string? Group { get; set; }
    public string? Title { get; set; }
    public string? CustomRule { get; set; }
    public DateTime CreatedUtc { get; set; }
    public JObject? Other { get; set; }

    public static ExportAutoTagRuleDto Create(AutoTagRule rule) =>
        new()
        {
            Id = rule.Id,
            Timeline = rule.Timeline == null ? null : ExportAutoTagRuleTimelineDto.Create(rule.Timeline),
            IsGroupKey = rule.IsGroupKey,
            Group = rule.Group,
            Title = rule.Title,
            CustomRule = rule.CustomRule,
            CreatedUtc = rule.CreatedUtc,
            Other = ExportAutoTagSettingsDto.ToJObject(rule.Other),
        };

    /// <summary>A rule without an id gets a new one.</summary>
    public AutoTagRule CreateRule() =>
        new(
            string.IsNullOrEmpty(Id) ? Guid.NewGuid().ToString() : Id,
            Timeline?.CreateRuleTimeline(),
            IsGroupKey,
            Group,
            Title,
            CustomRule,
            DateTime.SpecifyKind(CreatedUtc, DateTimeKind.Utc),
            ExportAutoTagSettingsDto.ToReadOnly(Other));
}

public class ExportAutoTagRuleTimelineDto
{
    public string SchemaName { get; set; } = string.Empty;
    public string? TimelineKey { get; set; }
    public bool IsTimelineKeyGlobal { get; set; }
    public string? Platform { get; set; }
    public JObject? Other { get; set; }

    public static ExportAutoTagRuleTimelineDto Create(AutoTagRuleTimeline timeline) =>
        new()
        {
            SchemaName = timeline.SchemaName,
            TimelineKey = timeline.TimelineKey,
            IsTimelineKeyGlobal = timeline.IsTimelineKeyGlobal,
            Platform = timeline.Platform,
            Other = ExportAutoTagSettingsDto.ToJObject(timeline.Other),
        };

    public AutoTagRuleTimeline CreateRuleTimeline() =>
        new(SchemaName, TimelineKey, IsTimelineKeyGlobal, Platform, ExportAutoTagSettingsDto.ToReadOnly(Other));
}
