/*
 * Parses an HTTP Link response header into a dictionary from each rel name to its URL, and returns
 * an empty dictionary when no link header is present.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public static class HttpResponseHeadersExtensions
{
    public static Dictionary<string, string> ParseLinkHeader(this HttpResponseHeaders responseHeaders)
    {
        var links = new Dictionary<string, string>();

        responseHeaders.TryGetValues("link", out var linkHeaders);

        if (linkHeaders == null)
        {
            return links;
        }

        // Only the first header value is read; a pair such as <u2>; rel="next" becomes the entry
        // "next" mapped to "u2".
        var matches = Regex.Matches(linkHeaders.First(), "<(?<url>[^>]*)>;\\s+rel=\"(?<link>\\w+)\\\"");

        foreach (Match match in matches)
        {
            // Dictionary.Add throws if two pairs share the same rel name.
            links.Add(match.Groups["link"].Value, match.Groups["url"].Value);
        }

        return links;
    }
}
