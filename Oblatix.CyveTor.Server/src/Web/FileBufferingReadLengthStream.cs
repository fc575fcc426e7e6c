/*
 * Extends ASP.NET Core's FileBufferingReadStream, which buffers a stream in memory up to a
 * threshold and then in a temporary file, so that it reports a fixed length supplied by the
 * caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Oblatix.CyveTor.Server.Web;

#pragma warning disable ASP0000, CA2208

/// <summary>
/// A read-only stream that can be rewound, with files as backup storage.
/// </summary>
[SuppressMessage("Major Code Smell", "S1133:Deprecated code should be removed", Justification = "The alternative APIs weren't available for this version.")]
public class FileBufferingReadLengthStream : FileBufferingReadStream
{
    /// <summary>
    /// Returned exactly as given and never compared with the number of bytes actually read.
    /// </summary>
    public override long Length { get; }

    public FileBufferingReadLengthStream(Stream inner, long length, int memoryThreshold)
        : base(inner, memoryThreshold)
    {
        Length = length;
    }
}
#pragma warning restore ASP0000, CA2208
