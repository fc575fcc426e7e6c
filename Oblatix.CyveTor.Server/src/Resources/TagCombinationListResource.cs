/*
 * Wraps a list of tag combination strings with a self link; Create never sets
 * UserTagCombinationLists, so it stays null.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources;

public class TagCombinationListResource
{
    public string[] TagCombinations { get; set; }
    public UserTagCombinationList[]? UserTagCombinationLists { get; set; }
    public Link[] Links { get; set; }

    public static TagCombinationListResource Create(IUris uris, string[] tagCombinationList)
    {
        var  result = new TagCombinationListResource();
        // A null input becomes an empty array, so TagCombinations is never null after Create.
        result.TagCombinations = tagCombinationList ?? new string[] { };
        result.Links = CreateLinks(uris).ToArray();

        return result;
    }

    private static IEnumerable<Link> CreateLinks(IUris uris)
    {
        yield return Link.Create("self", uris.TagCombinationList());
    }
}
