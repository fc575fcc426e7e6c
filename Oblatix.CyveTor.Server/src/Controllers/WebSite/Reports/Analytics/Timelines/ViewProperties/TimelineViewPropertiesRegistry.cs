/*
 * Answers view-property lookups by key for timelines and environments, each kind with its own
 * registration list, one-day LRU cache and lock. A cache miss scans that kind's registrations in
 * insertion order and returns the first whose predicate accepts the key, or that kind's Default.
 * The lock guards the list during both registration and scanning.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

public class TimelineViewPropertiesRegistry : ITimelineViewPropertiesReader, ITimelineViewPropertiesRegistry
{
    /// <summary>
    /// Scanned in registration order, so when two predicates accept the same key the earlier one
    /// wins.
    /// </summary>
    private readonly List<(Func<TimelineViewPropertiesKey, bool> isMatch, TimelineViewProperties properties)>
        _timelineViewProperties;

    /// <summary>
    /// Also caches Default for unmatched keys, so predicates run once per key until expiry or a new
    /// registration.
    /// </summary>
    private readonly LruCache<TimelineViewPropertiesKey, TimelineViewProperties> _timelineCache;
    private readonly object _timelineSyncRoot;

    private readonly List<(Func<TimelineViewPropertiesKey, bool> isMatch, EnvironmentViewProperties properties)>
        _environmentViewProperties;

    private readonly LruCache<TimelineViewPropertiesKey, EnvironmentViewProperties> _environmentCache;
    private readonly object _environmentSyncRoot;

    public TimelineViewPropertiesRegistry()
    {
        _timelineViewProperties = [];
        _timelineCache = new LruCache<TimelineViewPropertiesKey, TimelineViewProperties>(expiration: TimeSpan.FromDays(1));
        _timelineSyncRoot = new object();

        _environmentViewProperties = [];
        _environmentCache = new LruCache<TimelineViewPropertiesKey, EnvironmentViewProperties>(expiration: TimeSpan.FromDays(1));
        _environmentSyncRoot = new object();
    }

    public void RegisterTimelineViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, TimelineViewProperties properties)
    {
        lock (_timelineSyncRoot)
        {
            _timelineViewProperties.Add((isMatch, properties));
            // A key cached as Default before this registration could now match the new entry;
            // without clearing it would keep Default for up to a day.
            _timelineCache.Clear();
        }
    }

    public TimelineViewProperties GetTimelineViewProperties(TimelineViewPropertiesKey key)
    {
        return _timelineCache.GetOrAdd(key, CreateTimelineViewProperties);
    }

    public void RegisterEnvironmentViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, EnvironmentViewProperties properties)
    {
        lock (_environmentSyncRoot)
        {
            _environmentViewProperties.Add((isMatch, properties));
            _environmentCache.Clear();
        }
    }

    public EnvironmentViewProperties GetEnvironmentViewProperties(TimelineViewPropertiesKey key)
    {
        return _environmentCache.GetOrAdd(key, CreateEnvironmentViewProperties);
    }

    private TimelineViewProperties CreateTimelineViewProperties(TimelineViewPropertiesKey key)
    {
        lock (_timelineSyncRoot)
        {
            // Example: with the startup registrations, a Document key fails the Tag, ComputerUsage
            // and Application predicates and yields order 4; when nothing matches, FirstOrDefault
            // gives null and Default is returned.
            return _timelineViewProperties.Select(p =>
                {
                    // Non-matches become null placeholders that FirstOrDefault skips; Select is
                    // lazy, so predicates after the first match never run.
                    if (p.isMatch(key) == false) return null!;

                    return p.properties;
                })
                .FirstOrDefault(p => p != null) ?? TimelineViewProperties.Default;
        }
    }

    private EnvironmentViewProperties CreateEnvironmentViewProperties(TimelineViewPropertiesKey key)
    {
        lock (_environmentSyncRoot)
        {
            return _environmentViewProperties.Select(p =>
                {
                    if (p.isMatch(key) == false) return null!;

                    return p.properties;
                })
                .FirstOrDefault(p => p != null) ?? EnvironmentViewProperties.Default;
        }
    }
}
