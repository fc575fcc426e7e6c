/*
 * Holds one auto tag with its rules and settings, and can filter a list of rules down to those the
 * tag lacks.
 */
using System.Linq;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record ReplaceAutoTagModel(string Id,
  string Name,
  string Notes,
  bool IsBillable,
  string Color,
  ReplaceAutoTagRuleModel[] Rules,
  ReplaceAutoTagModelType AutoTagModelType,
  ReplaceAutoTagModelApplyTo AutoTagModelApplyTo,
  string[] ApplyToTheseAutoTags,
  int Order,
  bool IsEnabled,
  string OtherJson,
  string LastUpdatedDisplay,
  System.DateTime LastUpdated)
{
    /// <summary>
    /// Keeps each rule that ReplaceAutoTagRuleModelComparer finds no match for in viewItem.Rules;
    /// duplicates within rules all pass through.
    /// </summary>
    public static IEnumerable<ReplaceAutoTagRuleModel> GetUniqueRules(ReplaceAutoTagModel viewItem, IEnumerable<ReplaceAutoTagRuleModel> rules)
    {
        // Deferred: viewItem.Rules is searched only when the result is enumerated, and a new
        // comparer is made for each rule.
        return rules.Where(r => !viewItem.Rules.Contains(r, new ReplaceAutoTagRuleModelComparer()));
    }
}
