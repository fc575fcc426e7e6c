/*
 * Turns one autotag submitted from the settings UI into the shared AutoTag object. CreateAutoTag
 * passes the plain fields through, turns the color string into ARGB with ColorHelper.ToArgb, and
 * builds each rule with the rule model's own CreateAutoTagRule. It maps the two enum fields
 * through the switch helpers and parses OtherJson, using an empty object when parsing returns
 * null.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests
{
    /// <summary>
    /// Model for saving autotags in SaveAutoTagSettings process
    /// </summary>
    public record SaveAutoTagSettingsAutoTagModel(
        string Id,
        string Name,
        string Notes,
        bool IsBillable,
        string Color,
        SaveAutoTagSettingsAutoTagRuleModel[] Rules,
        SaveAutoTagSettingsAutoTagModelType AutoTagModelType,
        SaveAutoTagSettingsAutoTagModelApplyTo AutoTagModelApplyTo,
        string[] ApplyToTheseAutoTags,
        int Order,
        bool IsEnabled,
        string OtherJson)
    {
        /// <summary>
        /// Rules must be non-null because Select runs on it directly, and any throwing rule or enum
        /// conversion stops the call before the AutoTag constructor runs.
        /// </summary>
        public AutoTag CreateAutoTag()
        {
            return new AutoTag(
                Id,
                Name,
                Notes,
                IsBillable,
                ColorHelper.ToArgb(Color),

                Rules.Select(r => r.CreateAutoTagRule())
                    .ToArray(),

                ConvertAutoTagType(AutoTagModelType),
                ConvertApplyTo(AutoTagModelApplyTo),
                ApplyToTheseAutoTags,
                IsEnabled,
                ReadOnlyJsonObject.Parse(OtherJson) ?? new ReadOnlyJsonObject([]));
        }

        private AutoTagType ConvertAutoTagType(SaveAutoTagSettingsAutoTagModelType type)
        {
            // Each model value maps to the AutoTagType of the same name. Any other value, such as
            // an integer cast to the enum, throws ArgumentOutOfRangeException, so a new model
            // member needs its own arm here.
            return type switch
            {
                SaveAutoTagSettingsAutoTagModelType.Regular => AutoTagType.Regular,
                SaveAutoTagSettingsAutoTagModelType.Absorb => AutoTagType.Absorb,
                SaveAutoTagSettingsAutoTagModelType.Append => AutoTagType.Append,
                SaveAutoTagSettingsAutoTagModelType.Prepend => AutoTagType.Prepend,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        private static ApplyTo ConvertApplyTo(SaveAutoTagSettingsAutoTagModelApplyTo applyTo)
        {
            // Same rule as above: All, Selected and NotSelected map by name, and anything else
            // throws.
            return applyTo switch
            {
                SaveAutoTagSettingsAutoTagModelApplyTo.All => ApplyTo.All,
                SaveAutoTagSettingsAutoTagModelApplyTo.Selected => ApplyTo.Selected,
                SaveAutoTagSettingsAutoTagModelApplyTo.NotSelected => ApplyTo.NotSelected,
                _ => throw new ArgumentOutOfRangeException(nameof(applyTo), applyTo, null),
            };
        }
    }
}
