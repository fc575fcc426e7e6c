/*
 * Immutable record of one logged HTTP response: request ID, status code and header strings.
 */
namespace Oblatix.CyveTor.Server.Logging;

using System.Collections.Generic;

public class HttpResponseLogEntry(long requestId, int statusCode, IReadOnlyList<string> headers)
{
    public long RequestId { get; } = requestId;

    public int StatusCode { get; } = statusCode;

    public IReadOnlyList<string> Headers { get; } = headers;
}
