/*
 * Turns one saved rule or group key from the UI into the shared AutoTagRule, passing the timeline
 * to its own model for conversion and parsing OtherJson with an empty-object fallback.
 */
using System;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;

#nullable enable

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    /// <summary>
    /// Model for saving AutoTag Group or AutoTagRule during SaveAutoTagSettings process.
    /// </summary>
    public record SaveAutoTagSettingsAutoTagRuleModel(
        string Id,
        SaveAutoTagSettingsAutoTagRuleTimelineModel Timeline,
        bool IsGroupKey,
        string Group,
        string Title,
        string CustomRule,
        string OtherJson,
        DateTime CreatedUtcTime)
    {
        /// <summary>
        /// SpecifyKind only relabels CreatedUtcTime and does not shift it. For example, 10:00 of
        /// any kind stays 10:00 and is marked as UTC.
        /// </summary>
        public AutoTagRule CreateAutoTagRule()
        {
            return new AutoTagRule(
                Id,
                Timeline.CreateRuleTimeline(),
                IsGroupKey,
                Group,
                Title,
                CustomRule,
                DateTime.SpecifyKind(CreatedUtcTime, DateTimeKind.Utc),
                ReadOnlyJsonObject.Parse(OtherJson) ?? new ReadOnlyJsonObject([]));
        }
    }
}
