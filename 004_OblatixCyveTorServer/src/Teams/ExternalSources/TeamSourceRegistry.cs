/*
 * Thread-safe registry mapping source names to team readers. Registering a name twice throws,
 * unregistering an unknown name does nothing, and looking up an unknown name returns null.
 */
using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class TeamSourceRegistry
{
    /// <summary>
    /// Uses the default string comparer, so names are matched case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, IExternalSourceTeamReader> _readers = new();

    public IExternalSourceTeamReader? GetExternalSourceTeamReader(string sourceName)
    {
        return _readers.GetValueOrDefault(sourceName);
    }

    public void RegisterExternalSourceTeamReader(string sourceName, IExternalSourceTeamReader teamReader)
    {
        if (!_readers.TryAdd(sourceName, teamReader))
        {
            throw new InvalidOperationException($"Team reader for source '{sourceName}' already registered.");
        }
    }

    public void UnregisterSource(string sourceName)
    {
        _readers.TryRemove(sourceName, out _);
    }
}
