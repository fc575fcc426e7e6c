/*
 * Presents an in-memory variant of index.html. Each read inserts the path base into the stored
 * content at the given position and returns the result as UTF-8 bytes.
 */
using System.Text;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.CyveTor.Server.SpaFileServing;

public class SpaIndexFileInfo(string name, string content, string pathBase, int pathBasePosition) : IFileInfo
{
    private const string PathBaseKeyword = "{PathBase}";

    public bool Exists => true;
    /// <summary>
    /// This is the byte count of the UTF-8 stream returned by CreateReadStream.
    /// </summary>
    public long Length { get; } = Encoding.UTF8.GetByteCount(content) + Encoding.UTF8.GetByteCount(pathBase);
    public string PhysicalPath => null;
    public string Name { get; } = name;
    /// <summary>
    /// Set once at construction, so it reports when this entry was built rather than the file's
    /// write time.
    /// </summary>
    public DateTimeOffset LastModified { get; } = Clock.System.Now();
    public bool IsDirectory => false;

    public Stream CreateReadStream()
    {
        var newContent = content.Insert(pathBasePosition, pathBase);

        return new MemoryStream(Encoding.UTF8.GetBytes(newContent));
    }
}
