/*
 * Builds the tag combination list response. Both factories give every response the same single
 * self link from `CreateLinks`. Only `CreateV3TagCombinationListResource` fills
 * `UserTagCombinationLists`; `Create` leaves it null.
 */
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TagCombinationListResource
{
    /// <summary>
    /// Declared `required` along with `Links`, so object initializers must set both.
    /// </summary>
    public required string[] TagCombinations { get; set; }

    public V3UserTagCombinationList[]? UserTagCombinationLists { get; set; }
    public required V3Link[] Links { get; set; }

    public static V3TagCombinationListResource Create(IUris uris, string[]? tagCombinationList)
    {
        return new()
        {
            TagCombinations = tagCombinationList ?? [],
            Links = CreateLinks(uris).ToArray()
        };
    }

    private static IEnumerable<V3Link> CreateLinks(IUris uris)
    {
        yield return V3Link.Create("self", uris.TagCombinationList());
    }

    /// <summary>
    /// Converts each user list one-to-one, keeping its position. A null source leaves
    /// `UserTagCombinationLists` null, while an empty source produces an empty array.
    /// `TagCombinations` is copied as is, with no null replacement.
    /// </summary>
    public static V3TagCombinationListResource CreateV3TagCombinationListResource(
        TagCombinationListResource tagCombinationListResource,
        IUris uris)
    {
        V3UserTagCombinationList[]? userTagCombinationLists = null;

        if (tagCombinationListResource.UserTagCombinationLists != null)
        {
            userTagCombinationLists = new V3UserTagCombinationList[tagCombinationListResource.UserTagCombinationLists.Length];
            for (var i = 0; i < tagCombinationListResource.UserTagCombinationLists.Length; i++)
            {
                userTagCombinationLists[i] = V3UserTagCombinationList.Create(tagCombinationListResource.UserTagCombinationLists[i]);
            }
        }

        return new()
        {
            TagCombinations = tagCombinationListResource.TagCombinations,
            UserTagCombinationLists = userTagCombinationLists,
            Links = CreateLinks(uris).ToArray()
        };
    }
}
