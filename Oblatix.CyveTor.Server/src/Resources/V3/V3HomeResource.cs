/*
 * Builds the entry-point response: a list of links to the top-level resources, each paired with a
 * fixed relation name.
 */
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3HomeResource
{
    public V3Link[]? Links { get; set; }

    public static V3HomeResource Create(IUris uris)
    {
        return new()
        {
            Links = EnumerateLinks(uris).ToArray()
        };
    }

    /// <summary>
    /// Yields eight links in a fixed order with `self` first. Clients that look links up by `Rel`
    /// are unaffected by the order.
    /// </summary>
    private static IEnumerable<V3Link> EnumerateLinks(IUris uris)
    {
        yield return V3Link.Create("self", uris.Home());
        yield return V3Link.Create("cyvetor/timelines", uris.Timelines());
        yield return V3Link.Create("cyvetor/environments", uris.Environments());
        yield return V3Link.Create("cyvetor/screenshots", uris.Screenshots());
        yield return V3Link.Create("cyvetor/clientState", uris.ClientState());
        yield return V3Link.Create("cyvetor/tagcombinationlist", uris.TagCombinationList());
        yield return V3Link.Create("cyvetor/clientsettings", uris.ClientSettings());
        yield return V3Link.Create("cyvetor/availabletagcombinationlist", uris.AvailableTagcombinationList());
    }
}
