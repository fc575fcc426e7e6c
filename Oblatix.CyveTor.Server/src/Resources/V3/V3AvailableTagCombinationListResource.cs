/*
 * Wraps tag combinations, converted to V3 objects, together with a self link to the available tag
 * combination list.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Plugins.TagSources;
using System.Linq;

namespace Oblatix.CyveTor.Server.Resources.V3
{
    public record V3AvailableTagCombinationListResource(
        V3TagCombination[] TagCombinations,
        V3Link[] Links)
    {
        /// <summary>
        /// isApproved defaults to false, and a caller may pass null explicitly; the same value goes
        /// to every conversion. tagCombinations must be non-null.
        /// </summary>
        public static V3AvailableTagCombinationListResource Create(TagCombination[] tagCombinations, IUris uris, bool? isApproved = false)
        {
            return new V3AvailableTagCombinationListResource(
                tagCombinations.Select(x => V3TagCombination.CreateDto(x, isApproved)).ToArray(),
                [V3Link.Create("self", uris.AvailableTagcombinationList())]);
        }
    }
}
