/*
 * Turns a user's tag combinations into parsed approved tags and a built container, memoizing both
 * through two caches keyed by the combinations' hash. The current-user path loads the active tag
 * combination list and applies the allow-append-tags setting to it. It then fetches the user's
 * combinations with their hash and builds or reuses the container. A hash hit returns the cached
 * result without examining the combinations themselves.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TagCombinationLists;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TagCombinations.AllowedTags;
using Oblatix.CyveTor.Shared.Tags.Validation;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

public class ApprovedTagsService(
    ApprovedTagsContainerCache approvedTagsContainerCache,
    ApprovedTagsCache approvedTagsCache,
    TagCombinationListService tagCombinationListService,
    IUserAccessor userAccessor,
    GlobalAppSettings appSettings)
{
    public ApprovedTag[] GetApprovedTags((string Hash, string[] TagCombinations) tagCombinationsWithHash)
    {
        // Strings that ApprovedTag.Parse cannot parse come back null and are dropped, so the
        // result can be shorter than the input.
        return approvedTagsCache.GetOrCreate(tagCombinationsWithHash, c => c
            .Select(ApprovedTag.Parse)
            .Where(x => x != null)
            .ToArray()!);
    }
    
    public async Task<ApprovedTagsContainer> GetApprovedTagsContainerForCurrentUserAsync(CancellationToken cancellationToken)
    {
        var activeTagCombinationList = await tagCombinationListService.GetAsync(cancellationToken).ConfigureAwait(false);
        
        // A missing list or missing combinations skip the append step, and the possibly null list
        // is still passed on.
        if (activeTagCombinationList?.TagCombinations != null)
        {
            activeTagCombinationList = activeTagCombinationList with
            {
                TagCombinations = TagCombinationListHelper.ApplyAllowAppendSettings(activeTagCombinationList.TagCombinations, appSettings.GetSnapshot().GetAllowAppendTags()),
            };
        }
        
        var userTagCombinationsWithHash = await tagCombinationListService
            .GetUserTagCombinationsAsync(
                activeTagCombinationList,
                userAccessor.User.UserId,
                userAccessor.User.Username,
                cancellationToken)
            .ConfigureAwait(false);

        return GetApprovedTagsContainer(userTagCombinationsWithHash);
    }

    public ApprovedTagsContainer GetApprovedTagsContainer((string Hash, string[] TagCombinations) tagCombinationsWithHash)
    {
        // On a container cache miss, the tags come from the tag cache under the same hash, so both
        // caches share one key.
        return approvedTagsContainerCache.GetOrCreate(
            tagCombinationsWithHash,
            () => ApprovedTagsContainer.Build(GetApprovedTags(tagCombinationsWithHash), false));
    }
}
