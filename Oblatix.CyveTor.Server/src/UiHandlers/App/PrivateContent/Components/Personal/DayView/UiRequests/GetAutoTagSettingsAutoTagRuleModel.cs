using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.TimeProviders;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record GetAutoTagSettingsAutoTagRuleTimelineModel(
    string SchemaName,
    string TimelineKey,
    bool IsTimelineKeyGlobal,
    string Platform,
    string OtherJson)
{
    /// <summary>
    /// Other is stored as a JSON string so the view model carries no library-specific JSON type.
    /// </summary>
    public static GetAutoTagSettingsAutoTagRuleTimelineModel CreateFromRuleTimeline(AutoTagRuleTimeline timeline)
    {
        return new GetAutoTagSettingsAutoTagRuleTimelineModel(
            timeline.SchemaName,
            timeline.TimelineKey,
            timeline.IsTimelineKeyGlobal,
            timeline.Platform,
            timeline.Other.ToDotNetJson());
    }
}

public record GetAutoTagSettingsAutoTagRuleModel(
    string Id,
    GetAutoTagSettingsAutoTagRuleTimelineModel Timeline,
    bool IsGroupKey,
    string Group,
    string Title,
    string CustomRule,
    string OtherJson,
    DateTime CreatedUtc,
    string CreatedUtcDisplay)
{
    /// <summary>
    /// Both the raw CreatedUtc and a display text are sent; the display text is relative to the
    /// current clock and so only holds for the moment this model is built.
    /// </summary>
    public static GetAutoTagSettingsAutoTagRuleModel Create(AutoTagRule rule, Translation translation)
    {
        return new GetAutoTagSettingsAutoTagRuleModel(
            rule.Id,
            GetAutoTagSettingsAutoTagRuleTimelineModel.CreateFromRuleTimeline(rule.Timeline),
            rule.IsGroupKey,
            rule.Group,
            rule.Title,
            rule.CustomRule,
            rule.Other.ToDotNetJson(),
            rule.CreatedUtc,
            RelativeDateTimeFormatter.ToRelativeFormat(rule.CreatedUtc, Clock.DateTimeUtcNow(), translation)
        );
    }
}
