using System.Collections.Specialized;
using System.Net;

namespace Oblatix.CyveTor.Shared;

public static class QueryStringHelper
{
    /// <summary>"a=1&amp;b=x%20y" from the pairs, names and values URL encoded; null values are left out.</summary>
    public static string CreateQueryString(NameValueCollection values) =>
        string.Join("&", values.AllKeys
            .Where(key => key is not null)
            .SelectMany(key => (values.GetValues(key) ?? []).Where(v => v is not null)
                .Select(value => WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value))));

    public static string UrlDecode(string value) => WebUtility.UrlDecode(value);

    public static string UrlEncode(string value) => WebUtility.UrlEncode(value);
}
