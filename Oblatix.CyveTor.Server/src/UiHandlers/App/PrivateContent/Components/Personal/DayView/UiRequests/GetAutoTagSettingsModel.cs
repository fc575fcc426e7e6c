using System.Linq;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record GetAutoTagSettingsModel(
    GetAutoTagSettingsAutoTagModel[] AutoTags,
    int? AutoFillInSeconds,
    bool CopyTagsToAutoTags,
    bool MarkConjecture,
    bool MatchFirst,
    bool AppendRuleData,
    string OtherJson)
{
    /// <summary>
    /// Each auto tag's position in the stored list becomes its one-based Order, so the list order
    /// is carried through to the interface. An empty list gives an empty array.
    /// </summary>
    public static GetAutoTagSettingsModel Create(AutoTagSettings autoTagSettings, Translation translation)
    {
        return new GetAutoTagSettingsModel(
            autoTagSettings.AutoTags.Select((a, i) => GetAutoTagSettingsAutoTagModel.Create(a, i, translation)).ToArray(),
            autoTagSettings.AutoFillInSeconds,
            autoTagSettings.CopyTagsToAutoTags,
            autoTagSettings.MarkConjecture,
            autoTagSettings.MatchFirst,
            autoTagSettings.AppendRuleData,
            autoTagSettings.Other.ToDotNetJson());
    }
}
