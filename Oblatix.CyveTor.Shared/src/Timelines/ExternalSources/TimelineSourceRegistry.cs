using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// The activity readers of external timeline sources, by source name (e.g. "CyveTor/Zoom"),
/// registered by the plugins that provide them.
/// </summary>
public class TimelineSourceRegistry
{
    private readonly ConcurrentDictionary<string, IExternalSourceActivityReader> _readers = new(StringComparer.OrdinalIgnoreCase);

    public void RegisterExternalSourceActivityReader(string sourceName, IExternalSourceActivityReader reader)
    {
        _readers[sourceName] = reader;
    }

    public IExternalSourceActivityReader? GetExternalSourceActivityReader(string sourceName) =>
        _readers.GetValueOrDefault(sourceName);
}
