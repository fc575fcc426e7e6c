/*
 * Keeps the latest reported state per user and environment in a concurrent dictionary. Set
 * replaces any earlier state for the same pair and stamps the current UTC time. Reads first prune
 * entries not updated for over an hour, so stale clients drop out on the next lookup rather than
 * on a timer.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ClientStates;

public class ClientStateContainer
{
    public void Set(int userId, SystemEnvironment environment, StopwatchStateResource stopwatchState)
    {
        // EnvironmentId is treated as non-null here.
        var key = new ClientStateKey(userId, environment.EnvironmentId!);
        var state = new ClientState(userId, environment, stopwatchState, DateTime.UtcNow);
        _clientStates[key] = state;
    }

    public void Clear()
    {
        _clientStates.Clear();
    }

    public IEnumerable<ClientState> GetAll()
    {
        RemoveOld();
        return _clientStates.Values;
    }
    
    public ClientState? Get(int ownerId, string environmentId)
    {
        RemoveOld();
        return _clientStates.GetValueOrDefault(new ClientStateKey(ownerId, environmentId));
    }

    private void RemoveOld()
    {
        var currentUtcTime = DateTime.UtcNow;
        // Entries strictly older than one hour are passed to RemoveRange; an entry exactly one
        // hour old stays.
        _clientStates.RemoveRange(_clientStates.Where(a => currentUtcTime - a.Value.UpdatedUtcTime > TimeSpan.FromHours(1)));
    }

    private readonly ConcurrentDictionary<ClientStateKey, ClientState> _clientStates = new();
}
