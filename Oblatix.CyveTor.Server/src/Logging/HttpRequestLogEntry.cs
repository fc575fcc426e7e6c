/*
 * Immutable carrier for one logged HTTP request, with each constructor argument assigned once to a
 * get-only property.
 */
namespace Oblatix.CyveTor.Server.Logging;

using System.Collections.Generic;

public class HttpRequestLogEntry(
    long requestId, string remoteIpAddress, string method, string url, IReadOnlyList<string> headers)
{
    public long RequestId { get; } = requestId;

    public string RemoteIpAddress { get; } = remoteIpAddress;

    public string Method { get; } = method;

    public string Url { get; } = url;

    public IReadOnlyList<string> Headers { get; } = headers;
}
