/*
 * Serves files from a physical folder but swaps index.html for a copy whose base href carries the
 * request's path base. The index text is read once, with one character after the base href quote
 * removed. Each distinct path base then gets a SpaIndexFileInfo that inserts the path base at that
 * spot. These are kept in an LRU cache of up to 1000 entries.
 */
using Oblatix.CyveTor.Shared;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.SpaFileServing;

public class SpaFileProvider : IFileProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly PhysicalFileProvider _fileProvider;
    private string? _indexFileContent;
    private int _indexFilePathBasePosition;
    private readonly LruCache<string, IFileInfo> _indexFileInfoCache = new(1000);

    public SpaFileProvider(string root, IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
        _fileProvider = new PhysicalFileProvider(root);
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var info = _fileProvider.GetFileInfo(subpath);

        // Only an existing file named index.html is rewritten; every other file passes through
        // unchanged.
        return info.Exists && info.Name == "index.html"
            ? CreateIndexFileInfo(info)
            : info;
    }
    
    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        // Listing directories and watching for changes both throw NotSupportedException.
        throw new NotSupportedException();
    }

    public IChangeToken Watch(string filter)
    {
        throw new NotSupportedException();
    }

    private IFileInfo CreateIndexFileInfo(IFileInfo info)
    {
        void ensureIndexFileContentLoaded()
        {
            if (_indexFileContent != null)
                return;

            using var stream = info.CreateReadStream();
            using var reader = new StreamReader(stream);
            var fileContent = reader.ReadToEnd();

            // The position is just past the opening quote. With <base href="/"> the removed
            // character is that slash, so inserting "/app/" later yields <base href="/app/">.
            _indexFilePathBasePosition =
                fileContent.IndexOf("<base href=\"", StringComparison.Ordinal) + "<base href=\"".Length;

            _indexFileContent = fileContent.Remove(_indexFilePathBasePosition, 1);
        }

        var pathBase = (string?)_httpContextAccessor.HttpContext.Request.PathBase;
        // With no path base, or a bare slash, the file is served unchanged.
        if (string.IsNullOrEmpty(pathBase) || pathBase == "/")
            return info;

        // Adding the trailing slash makes "/app" and "/app/" share one cache entry and one
        // rendering.
        if (!pathBase.EndsWith("/"))
            pathBase += "/";

        if (!_indexFileInfoCache.TryGetValue(pathBase, out var indexInfo))
        {
            ensureIndexFileContentLoaded();
            indexInfo = new SpaIndexFileInfo(info.Name, _indexFileContent, pathBase, _indexFilePathBasePosition);
            _indexFileInfoCache[pathBase] = indexInfo;
        }

        return indexInfo;
    }
}
