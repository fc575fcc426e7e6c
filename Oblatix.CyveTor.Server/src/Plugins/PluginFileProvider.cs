/*
 * Serves plugin static files from paths shaped /pluginName/rest, giving each plugin a lazily
 * created PhysicalFileProvider rooted where PluginStaticFileRootProvider says. A missing file, or
 * the plugin root itself, falls back to the plugin's index.html, wrapped in an IndexFileInfo whose
 * base href becomes the request's path base plus the plugin name. These wrappers are cached by
 * path base and rebuilt when the file on disk changes, and Dispose releases all providers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Plugins;

public class PluginFileProvider : IFileProvider, IDisposable
{
    private readonly PluginStaticFileRootProvider _rootProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// Case-insensitive, so /Foo/ and /foo/ share one provider.
    /// </summary>
    private readonly ConcurrentDictionary<string, PhysicalFileProvider> _fileProviders =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly LruCache<string, IndexFileInfo> _indexFileInfoCache = new(1000);

    public PluginFileProvider(PluginStaticFileRootProvider rootProvider, IHttpContextAccessor httpContextAccessor)
    {
        _rootProvider = rootProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        throw new NotSupportedException();
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var (pluginName, fileProvider, pluginFilePath) = GetOrCreateFileProvider(subpath);
        if (fileProvider is null)
        {
            return new NotFoundFileInfo(subpath);
        }

        // An empty remainder, as for /foo or /foo/, goes straight to the index fallback.
        if (pluginFilePath != "")
        {
            var hasFile = fileProvider.GetFileInfo(pluginFilePath);
            if (hasFile.Exists)
            {
                return hasFile;
            }
        }

        var indexFileInfo = fileProvider.GetFileInfo("index.html");
        if (!indexFileInfo.Exists)
        {
            // With no index.html either, this non-existing info is returned so the request ends as
            // not found.
            return indexFileInfo;
        }

        return GetOrCreateIndexFileInfo(indexFileInfo, pluginName!);
    }

    public IChangeToken Watch(string filter)
    {
        throw new NotSupportedException();
    }

    public void Dispose()
    {
        foreach (var key in _fileProviders.Keys)
        {
            if (_fileProviders.TryRemove(key, out var fileProvider))
            {
                fileProvider?.Dispose();
            }
        }
    }

    private (string?, PhysicalFileProvider?, string?) GetOrCreateFileProvider(string subpath)
    {
        // Example: /foo/js/app.js splits into "", foo, js, app.js, so the plugin is foo and the
        // file path is js/app.js; "/" or a path with no slash yields no plugin.
        var parts = subpath.Split('/');
        if (parts.Length == 1 || parts[1] == "")
        {
            return (null, null, null);
        }

        var pluginName = parts[1];

        if (!_fileProviders.TryGetValue(pluginName, out var provider))
        {
            var pluginRootPath = _rootProvider.GetRoot(pluginName);
            // A missing directory is not cached, so a plugin folder created later is found on a
            // later request.
            if (!Directory.Exists(pluginRootPath))
            {
                return (null, null, null);
            }

            // GetOrAdd stores only one provider when two requests race to create one for the same
            // name.
            provider = _fileProviders.GetOrAdd(
                pluginName,
                _ => new PhysicalFileProvider(pluginRootPath)
            );
        }

        return (pluginName, provider, string.Join('/', parts.Skip(2)));
    }

    private IFileInfo GetOrCreateIndexFileInfo(IFileInfo info, string pluginName)
    {
        var pathBase = GetPathBase(pluginName);

        if (pathBase == "/")
        {
            return info;
        }

        // Upper-cased so path bases differing only in case share one cache entry.
        var key = pathBase.ToUpperInvariant();

        if (_indexFileInfoCache.TryGetValue(key, out var cachedValue))
        {
            // A cached wrapper is reused only while the file on disk has the same length and
            // timestamp as the one it was built from.
            if (
                cachedValue.OriginalFileInfo.Length == info.Length
                && cachedValue.OriginalFileInfo.LastModified == info.LastModified
            )
            {
                return cachedValue;
            }

            _indexFileInfoCache.Remove(key);
        }

        var indexFileInfo = new IndexFileInfo(info, pathBase);
        _indexFileInfoCache[key] = indexFileInfo;
        return indexFileInfo;
    }

    private string GetPathBase(string pluginName)
    {
        // Example: PathBase /app gives /app/, then /app/foo/ for plugin foo; an empty PathBase
        // gives /foo/.
        var value = _httpContextAccessor.HttpContext!.Request.PathBase.ToString();

        if (string.IsNullOrEmpty(value))
        {
            value = "/";
        }
        else if (!value.EndsWith("/"))
        {
            value += "/";
        }

        if (pluginName is not null)
        {
            value += $"{pluginName}/";
        }

        return value;
    }
}
