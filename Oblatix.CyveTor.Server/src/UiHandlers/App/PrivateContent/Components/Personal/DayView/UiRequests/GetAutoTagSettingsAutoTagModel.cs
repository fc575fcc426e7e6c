/*
 * Turns one stored auto tag into the record the settings view shows. Enum values are mapped one by
 * one, and each rule becomes its own row model. The position becomes a 1-based order. The newest
 * rule creation time supplies both the relative "last updated" text and the raw timestamp.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record GetAutoTagSettingsAutoTagModel(
    string Id,
    string Name,
    string Notes,
    bool IsBillable,
    string Color,
    GetAutoTagSettingsAutoTagRuleModel[] Rules,
    GetAutoTagSettingsAutoTagModelType AutoTagModelType,
    GetAutoTagSettingsAutoTagModelApplyTo AutoTagModelApplyTo,
    string[] ApplyToTheseAutoTags,
    int Order,
    bool IsEnabled,
    string OtherJson,
    string LastUpdatedDisplay,
    DateTime LastUpdated)
{
    /// <summary>
    /// The caller passes the tag's zero-based position in `index`, so index 0 gives Order 1.
    /// `translation` is passed on to each rule row and to the relative time text.
    /// </summary>
    public static GetAutoTagSettingsAutoTagModel Create(AutoTag autoTag, int index, Translation translation)
    {
        // The cast to DateTime? lets a tag with no rules give null to ToRelativeFormat. The last
        // argument has no cast, so in that case it falls back to default(DateTime), which is
        // DateTime.MinValue.
        return new GetAutoTagSettingsAutoTagModel(
            autoTag.Id,
            autoTag.Name,
            autoTag.Notes,
            autoTag.IsBillable,
            autoTag.Color.ToRgbString(),
            autoTag.Rules.Select(r => GetAutoTagSettingsAutoTagRuleModel.Create(r, translation)).ToArray(),
            ConvertAutoTagType(autoTag.AutoTagType),
            ConvertApplyTo(autoTag.ApplyTo),
            autoTag.ApplyToTheseAutoTags,
            index + 1,
            autoTag.IsEnabled,
            autoTag.Other.ToDotNetJson(),
            autoTag.Rules.OrderByDescending(r => r.CreatedUtc).Select(r => (DateTime?)r.CreatedUtc)
                .FirstOrDefault().ToRelativeFormat(Clock.DateTimeUtcNow(), translation),
            autoTag.Rules.OrderByDescending(r => r.CreatedUtc).Select(r => r.CreatedUtc).FirstOrDefault());
    }

    /// <summary>
    /// Any AutoTagType value outside the four listed ones throws ArgumentOutOfRangeException, so a
    /// new kind must be added here.
    /// </summary>
    private static GetAutoTagSettingsAutoTagModelType ConvertAutoTagType(AutoTagType type)
    {
        return type switch
        {
            AutoTagType.Regular => GetAutoTagSettingsAutoTagModelType.Regular,
            AutoTagType.Absorb => GetAutoTagSettingsAutoTagModelType.Absorb,
            AutoTagType.Append => GetAutoTagSettingsAutoTagModelType.Append,
            AutoTagType.Prepend => GetAutoTagSettingsAutoTagModelType.Prepend,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Unlisted ApplyTo values throw ArgumentOutOfRangeException. Only All, Selected and
    /// NotSelected are carried over.
    /// </summary>
    private static GetAutoTagSettingsAutoTagModelApplyTo ConvertApplyTo(ApplyTo applyTo)
    {
        return applyTo switch
        {
            ApplyTo.All => GetAutoTagSettingsAutoTagModelApplyTo.All,
            ApplyTo.Selected => GetAutoTagSettingsAutoTagModelApplyTo.Selected,
            ApplyTo.NotSelected => GetAutoTagSettingsAutoTagModelApplyTo.NotSelected,
            _ => throw new ArgumentOutOfRangeException(nameof(applyTo), applyTo, null)
        };
    }
}
