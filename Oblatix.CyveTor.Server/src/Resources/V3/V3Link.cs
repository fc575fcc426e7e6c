/*
 * A single hypermedia link: a relation name paired with a URI string.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3Link
{
    public string? Rel { get; set; }

    public string? Href { get; set; }

    public static V3Link Create(string rel, string href)
    {
        return new()
        {
            Rel = rel,
            Href = href
        };
    }
}
