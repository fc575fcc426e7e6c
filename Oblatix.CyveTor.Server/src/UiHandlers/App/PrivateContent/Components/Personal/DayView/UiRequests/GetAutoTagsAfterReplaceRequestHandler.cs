/*
 * Renames the selected auto tags with a find-and-replace on their names. Tags that end up with the
 * same key are merged into one, and other tags' apply-to references to a renamed tag are pointed
 * at its new name. Nothing is stored; the rebuilt list is returned to the caller.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetAutoTagsAfterReplaceRequestHandler : IRequestHandler<GetAutoTagsAfterReplaceRequest, GetAutoTagsAfterReplaceResponse>
{
    public Task<GetAutoTagsAfterReplaceResponse> Handle(GetAutoTagsAfterReplaceRequest request, CancellationToken cancellationToken)
    {
        // Only selected tags are renamed. ToDictionary below throws if two selected tags give the
        // same unique key.
        var tagsToUpdate = request.ExistingAutoTags
            .Where(e => request.SelectedAutoTagIds.Contains(e.Id))
            .Select(gl =>
            {
                var uniqueKey = AutoTagModelUniqueKey.GetUniqueKeyFromReplace(gl);

                return new KeyValuePair<AutoTagModelUniqueKey, string>(uniqueKey, uniqueKey.Name);
            })
            .ToArray();

        // New names are matched back to keys by position, so FindAndReplace must yield one result
        // per input name, in the same order. An empty Find or Replace is passed as an empty
        // string, not converted.
        var replacementMap = tagsToUpdate
            .Select(r => r.Key.Name)
            .FindAndReplace(
                String.IsNullOrEmpty(request.Find) ? "" : TagUtil.GetTagCombinationDisplayKeyFromName(request.Find),
                String.IsNullOrEmpty(request.Replace) ? "" : TagUtil.GetTagCombinationDisplayKeyFromName(request.Replace)
            )
            .Select((newValue, i) => new KeyValuePair<AutoTagModelUniqueKey, string>(tagsToUpdate[i].Key, newValue))
            .ToDictionary(r => r.Key, r => r.Value);

        // Grouping on the key with its renamed Name merges a renamed tag into any tag that already
        // has that name and the same other key fields. For example, "a" renamed to "b" joins an
        // existing "b".
        var processedAutoTags = request.ExistingAutoTags
            .Select(autoTagViewItem => new { Key = AutoTagModelUniqueKey.GetUniqueKeyFromReplace(autoTagViewItem), Item = autoTagViewItem })
            .GroupBy(x => x.Key with { Name = replacementMap.GetValueOrDefault(x.Key, x.Key.Name) })
            .Select(x =>
            {
                var resultAutoTags = x
                    .OrderByDescending(a => a.Item.Name == x.Key.Name) // keep the replaced autotag group name
                    .ThenBy(a => a.Item.Order)
                    .ToArray();

                // Only the first tag's fields survive; the other tags in the group give only their
                // rules.
                var result = resultAutoTags.First().Item with { Name = x.Key.Name };

                // GetUniqueRules is checked against the rules gathered so far, so a rule already
                // present from an earlier tag in the group is not added twice.
                foreach (var resultAutoTag in resultAutoTags.Skip(1))
                    result = result with { Rules = result.Rules.Concat(ReplaceAutoTagModel.GetUniqueRules(result, resultAutoTag.Item.Rules)).ToArray() };

                return result;
            })
            .ToArray();

        var existingNames = processedAutoTags
            .Select(x => x.Name)
            .Distinct()
            .ToArray();

        // DistinctBy keeps the first mapping for each old name, so ToDictionary does not throw
        // when several keys share a name.
        var replacedNames = replacementMap
            .DistinctBy(x => x.Key.Name)
            .ToDictionary(x => x.Key.Name, x => x.Value);

        // A reference is rewritten only when its old name is gone from every merged tag and it was
        // renamed. Names that still exist, or were never selected, are left as they are.
        var autoTagsToReplacedNames = processedAutoTags
            .SelectMany(at => at.ApplyToTheseAutoTags)
            .Distinct()
            .Where(name => !existingNames.Contains(name))
            .Select(oldName => (OldName: oldName, NewName: replacedNames.TryGetValue(oldName, out var newName) ? newName : null!))
            .Where(x => x.NewName != null)
            .ToDictionary(x => x.OldName, x => x.NewName);

        foreach (var autoTagViewItem in processedAutoTags.ToArray())
        {
            // The name and index pairs are copied to an array before any write, so assigning into
            // the list does not disturb the enumeration.
            foreach (var (name, index) in autoTagViewItem.ApplyToTheseAutoTags.Select((x, i) => (x, i)).ToArray())
            {
                if (autoTagsToReplacedNames.TryGetValue(name, out var newName))
                    autoTagViewItem.ApplyToTheseAutoTags[index] = newName ?? throw new ArgumentNullException(nameof(newName));
            }
        }

        return Task.FromResult(new GetAutoTagsAfterReplaceResponse(processedAutoTags));
    }
}
