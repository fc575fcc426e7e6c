/*
 * Builds the entry-point resource that lists links to the main endpoints. The client state link is
 * added last, and only while ClientStateEnabled is true.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources;

public class HomeResource
{
    public Link[]? Links { get; set; }

    public static HomeResource Create(IUris uris)
    {
        return new HomeResource
        {
            Links = EnumerateLinks(uris).ToArray()
        };
    }

    private static IEnumerable<Link> EnumerateLinks(IUris uris)
    {
        yield return Link.Create("self", uris.Home());
        yield return Link.Create("cyvetor/timelines", uris.Timelines());
        yield return Link.Create("cyvetor/tagcombinationlist", uris.TagCombinationList());
        if (ClientStateEnabled)
            yield return Link.Create("cyvetor/clientState", uris.ClientState());
    }

    /// <summary>
    /// This is a mutable process-wide switch, read when Create materializes the links, so a change
    /// affects only resources created afterwards.
    /// </summary>
    public static bool ClientStateEnabled = true;
}
