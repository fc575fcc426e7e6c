using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Timelines;
using System.Linq.Expressions;

namespace Oblatix.CyveTor.Server.Timelines.Legacy;

/// <summary>
/// Maps legacy timeline ids to the current timelines.
/// 
/// LegacyTimelineId -> TimelineKey
/// PublishKey -> PublishKey
/// 
/// Entries whose timeline no longer exists are deleted when the cache is built.
/// </summary>
public class LegacyTimelineDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly ITimelineService _timelineService;

    private readonly object _syncRoot = new();
    private readonly AsyncLock _asyncLock = new();
    private LegacyTimelineDatabaseCache? _cache;

    public LegacyTimelineDatabase(DocumentDatabase documentDatabase, ITimelineService timelineService)
    {
        _documentDatabase = documentDatabase;
        _timelineService = timelineService;
    }

    /// <summary>
    /// Returns the LegacyTimelineId of the timeline with the given publish key, or null.
    /// 
    /// This also cleans the database.
    /// </summary>
    public async Task<string?> GetLegacyTimelineIdAsync(string timelinePublishKey, CancellationToken cancellationToken = default)
    {
        var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
        return cache.GetLegacyTimelineId(timelinePublishKey);
    }

    public async Task<Timeline?> GetTimelineAsync(string timelineIdOrKey, CancellationToken cancellationToken = default)
    {
        var cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
        var legacyTimeline = cache.GetTimeline(timelineIdOrKey);

        var timeline = await _timelineService.GetTimelineAsync(
            legacyTimeline?.TimelineKey ?? timelineIdOrKey, cancellationToken).ConfigureAwait(false);

        // A cached entry whose timeline is gone or was republished under another key is stale, so
        // the cache is rebuilt and the lookup retried once against fresh data.
        if (legacyTimeline != null && (timeline == null || timeline.PublishKey != legacyTimeline.PublishKey))
        {
            // Dropping the cache makes the next call rebuild it from the timeline service and the
            // stored documents.
            ClearCache();
            cache = await EnsureCacheCreatedAsync(cancellationToken).ConfigureAwait(false);
            legacyTimeline = cache.GetTimeline(timelineIdOrKey);
            return await _timelineService.GetTimelineAsync(
                legacyTimeline?.TimelineKey ?? timelineIdOrKey, cancellationToken).ConfigureAwait(false);
        }

        return timeline;
    }

    public void ClearCache()
    {
        lock (_syncRoot)
        {
            _cache = null;
        }
    }

    /// <summary>
    /// Builds the cache at most once per clearing; concurrent callers wait on the async lock and
    /// then reuse the first result.
    /// </summary>
    private async Task<LegacyTimelineDatabaseCache> EnsureCacheCreatedAsync(CancellationToken cancellationToken)
    {
        // Reading the cache is thread safe because the cache is only set
        // after all the documents are collected.
        var cache = _cache;
        if (cache == null)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Need to check for null after locking because it may have changed.
                cache = _cache;
                if (cache == null)
                {
                    // First getting the actual timelines because database also must be cleaned.
                    var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                    // Publish keys of timelines that still exist; documents pointing at any other
                    // key are stale.
                    var timelinePublishKeys = timelines.ToHashSet(t => t.PublishKey);

                    // Cleaning the database and getting documents.
                    var timelineDocuments = await _documentDatabase
                        .GetAsync<LegacyTimelineDto>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

                    // ToDictionary throws if two surviving documents share a LegacyTimelineId.
                    var timelineByLegacyTimelineId = timelineDocuments
                        .Where(lg => timelinePublishKeys.Contains(lg.PublishKey))
                        .ToDictionary(t => t.LegacyTimelineId);

                    // Throws if two surviving documents share a PublishKey, so each publish key
                    // maps back to exactly one legacy id.
                    var legacyTimelineIdByTimelinePublishKey = timelineByLegacyTimelineId.Values
                        .ToDictionary(t => t.PublishKey, t => t.LegacyTimelineId);

                    // A count mismatch means some documents point at missing timelines; with 5
                    // documents and 3 kept, 2 are deleted.
                    if (timelineDocuments.Length != timelineByLegacyTimelineId.Count)
                    {
                        // Deleting entries of timelines that no longer exist.
                        var timelineKeysToDelete = timelineDocuments
                            .Where(lt => !timelineByLegacyTimelineId.ContainsKey(lt.LegacyTimelineId))
                            .Select(lt => lt.TimelineKey)
                            .ToArray();

                        // Deletion is by TimelineKey because that is the document id set in
                        // Configure.
                        await _documentDatabase.DeleteAsync<LegacyTimelineDto>(
                            DocumentQuery.All.WithIds(timelineKeysToDelete), cancellationToken).ConfigureAwait(false);
                    }

                    cache = new LegacyTimelineDatabaseCache(
                        legacyTimelineIdByTimelinePublishKey,
                        timelineByLegacyTimelineId);

                    // Published only after both dictionaries are complete, so lock-free readers
                    // never see a partial cache.
                    _cache = cache;
                }
            }
        }

        return cache;
    }

    /// <summary>
    /// The document id is TimelineKey and the lookup key is LegacyTimelineId, matching the two maps
    /// the cache is built from.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        _documentDatabase.Configure<LegacyTimelineDto>(
            DocumentConfiguration.Create<LegacyTimelineDto>()
                .SetDocumentType("LegacyTimeline")
                .SetId(t => t.TimelineKey, false)
                .DisableSequence()
                .SetKey(t => t.LegacyTimelineId, false));
    }
}

/// <summary>
/// Immutable snapshot of the two lookups; a stale snapshot is replaced as a whole, never patched.
/// </summary>
internal class LegacyTimelineDatabaseCache
{
    private readonly IReadOnlyDictionary<string, string> _legacyTimelineIdByTimelinePublishKey;
    private readonly IReadOnlyDictionary<string, LegacyTimelineDto> _timelineByLegacyTimelineId;

    /// <summary>
    /// Returns null when the id is unknown, which callers treat as a current timeline key.
    /// </summary>
    public LegacyTimelineDto? GetTimeline(string legacyTimelineId)
    {
        return _timelineByLegacyTimelineId.GetValueOrDefault(legacyTimelineId);
    }

    public string? GetLegacyTimelineId(string timelinePublishKey)
    {
        return _legacyTimelineIdByTimelinePublishKey.GetValueOrDefault(timelinePublishKey);
    }

    public LegacyTimelineDatabaseCache(
        IReadOnlyDictionary<string, string> legacyTimelineIdByTimelinePublishKey,
        IReadOnlyDictionary<string, LegacyTimelineDto> timelineByLegacyTimelineId)
    {
        _legacyTimelineIdByTimelinePublishKey = legacyTimelineIdByTimelinePublishKey;
        _timelineByLegacyTimelineId = timelineByLegacyTimelineId;
    }
}

/// <summary>
/// Links the old timeline id to the current TimelineKey and PublishKey,
/// so that the old id can still be resolved to its timeline.
/// </summary>
public class LegacyTimelineDto
{
    public string LegacyTimelineId { get; private set; }
    public string TimelineKey { get; private set; }
    public string PublishKey { get; private set; }

    public LegacyTimelineDto(string legacyTimelineId, string timelineKey, string publishKey)
    {
        LegacyTimelineId = legacyTimelineId;
        TimelineKey = timelineKey;
        PublishKey = publishKey;
    }
}
