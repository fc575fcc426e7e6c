/*
 * Maps source names to the readers that fetch teams from them, safe for concurrent lookups during
 * refreshes. A name can hold one reader at a time.
 */
using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class TeamSourceRegistry
{
    public IExternalSourceTeamReader? GetExternalSourceTeamReader(string sourceName)
    {
        // Returns null for an unknown name, and the refresh service then leaves that team
        // unchanged.
        return _readers.GetValueOrDefault(sourceName);
    }

    public void RegisterExternalSourceTeamReader(
        string sourceName, IExternalSourceTeamReader teamReader)
    {
        // A second reader for the same name throws instead of replacing the first.
        if (!_readers.TryAdd(sourceName, teamReader))
        {
            throw new InvalidOperationException($"Team reader for source '{sourceName}' already registered.");
        }
    }

    public void UnregisterSource(string sourceName)
    {
        // Removing a name that is not registered does nothing.
        _readers.TryRemove(sourceName, out var _);
    }

    private readonly ConcurrentDictionary<string, IExternalSourceTeamReader> _readers = new();
}
