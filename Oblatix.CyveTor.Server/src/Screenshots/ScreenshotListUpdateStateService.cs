/*
 * Computes which screenshots changed between the list state a client last saw and the current one.
 * Recent states are kept in an LRU cache keyed by their timestamp strings. A caller can look up
 * the client's last state with TryGetState, build the current state, and pass both to GetUpdates.
 * GetUpdates evicts the state that preceded the previous one, diffs the two, and caches the
 * current state unless nothing changed. The timestamp it returns is the one the client should send
 * next time.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Screenshots;

public class ScreenshotListUpdateStateService {
    /// <summary>
    /// The cache is created with capacity 100 and a 15 minute expiration.
    /// </summary>
    private readonly LruCache<string, ScreenshotListUpdateState> _stateByTimestamp = new LruCache<string, ScreenshotListUpdateState>(capacity: 100, expiration: TimeSpan.FromMinutes(15));

    public (string timestamp, ScreenshotListUpdateDiff[] diff) GetUpdates(ScreenshotListUpdateState? previousState, ScreenshotListUpdateState currentState) {
        // The state before the previous one is no longer needed once the client has moved past it.
        if (previousState?.PreviousTimestamp != null) {
            _stateByTimestamp.Remove(previousState.PreviousTimestamp);
        }

        // With no previous state, the diff runs against an empty dictionary, so every current
        // entry that has a URL is reported.
        ScreenshotListUpdateDiff[] diff = GetDiff(previousState?.Data ?? new Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>(), currentState.Data);

        // With no change, the client keeps its old timestamp and the current state is not cached.
        if (diff.Length == 0 && previousState != null) {
            // No update
            return (previousState.Timestamp, diff);
        }

        _stateByTimestamp.Add(currentState.Timestamp, currentState);

        return (currentState.Timestamp, diff);
    }

    public static ScreenshotListUpdateDiff[] GetDiff(Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> originalState, Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> updatedState) {
        List<ScreenshotListUpdateDiff> diffs = new List<ScreenshotListUpdateDiff>();

        ScreenshotKey[] keys = updatedState.Keys.ToArray();

        if (originalState != null) {
            keys = keys.Union(originalState.Keys).ToArray();
        }

        foreach (ScreenshotKey key in keys) {
            ScreenshotListUpdateStateEntry? original = originalState?.GetValueOrDefault(key);
            ScreenshotListUpdateStateEntry? updated = updatedState.GetValueOrDefault(key);

            // Entries are compared only on whether each URL is present, not on its text, so a
            // changed URL alone yields no diff. Example: a thumbnail absent before and present now
            // yields a diff carrying both current URLs. A key found only in the original yields a
            // diff with both URLs null.
            bool originalScreenshotIncluded = original?.ScreenshotFileUrl != null;
            bool originalThumbnailIncluded = original?.ThumbnailUrl != null;
            bool updatedScreenshotIncluded = updated?.ScreenshotFileUrl != null;
            bool updatedThumbnailIncluded = updated?.ThumbnailUrl != null;

            if (originalScreenshotIncluded != updatedScreenshotIncluded || originalThumbnailIncluded != updatedThumbnailIncluded) {
                diffs.Add(new ScreenshotListUpdateDiff(updated?.Key ?? original?.Key!, updated?.ScreenshotFileUrl, updated?.ThumbnailUrl));
            }
        }

        return diffs.ToArray();
    }

    public bool TryGetState(string timestamp, out ScreenshotListUpdateState? state) {
        state = null;

        // A null timestamp is rejected here, before it reaches the cache.
        if (timestamp == null) {
            return false;
        }

        return _stateByTimestamp.TryGetValue(timestamp, out state);
    }
}
