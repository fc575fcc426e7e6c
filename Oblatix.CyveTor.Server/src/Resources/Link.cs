/*
 * Pairs a relation name with a target URI for the link lists that other resources expose.
 */
namespace Oblatix.CyveTor.Server.Resources;

public class Link
{
    public string Rel { get; set; }
    public string Href { get; set; }

    public static Link Create(string rel, string href)
    {
        return new Link
        {
            Rel = rel,
            Href = href
        };
    }
}
