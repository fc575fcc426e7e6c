/*
 * Serves a plugin's index.html with its base href rewritten to a given path base. The text is read
 * again from the wrapped file for each stream, while the byte length and timestamp are fixed when
 * the object is built. PluginFileProvider caches these objects and compares the wrapped file's
 * Length and LastModified to decide when to rebuild one.
 */
using System;
using System.IO;
using System.Text;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.CyveTor.Server.Plugins;

public class IndexFileInfo : IFileInfo
{
    private readonly string _pathBase;

    public IFileInfo OriginalFileInfo { get; }

    public bool Exists => true;
    public long Length { get; }
    public string PhysicalPath => null;
    public string Name => OriginalFileInfo.Name;
    public DateTimeOffset LastModified { get; }
    public bool IsDirectory => false;

    public IndexFileInfo(IFileInfo originalFileInfo, string pathBase)
    {
        _pathBase = pathBase;
        OriginalFileInfo = originalFileInfo;

        // One character is swapped for the path base, so the reported length is the byte count
        // of the rewritten content as it is served.
        Length = Encoding.UTF8.GetBytes(UpdatePathBase(ReadOriginalFileContent())).LongLength;
        LastModified = Clock.System.Now();
    }

    public Stream CreateReadStream()
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(UpdatePathBase(ReadOriginalFileContent())));
    }

    private string ReadOriginalFileContent()
    {
        using var readStream = OriginalFileInfo.CreateReadStream();
        using var reader = new StreamReader(readStream);
        return reader.ReadToEnd();
    }

    private string UpdatePathBase(string fileContent)
    {
        // Example: with _pathBase "/app/p/", <base href="/"> becomes <base href="/app/p/">,
        // because the single character right after the opening quote is removed and the path base
        // is inserted in its place.
        var startIndex = fileContent.IndexOf("<base href=\"", StringComparison.Ordinal) + "<base href=\"".Length;
        return fileContent.Remove(startIndex, 1).Insert(startIndex, _pathBase);
    }
}
