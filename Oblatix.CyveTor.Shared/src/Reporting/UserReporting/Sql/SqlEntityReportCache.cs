using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Reporting.UserReporting.Sql;

/// <summary>
/// Report ids by publish key and by timeline key, so reads don't look them up every time. Cleared
/// for a report when it is deleted.
/// </summary>
public class SqlEntityReportCache
{
    private readonly ConcurrentDictionary<string, int> _reportIdByPublishKey = new();
    private readonly ConcurrentDictionary<string, int> _reportIdByTimelineKey = new();

    public bool TryGetByPublishKey(string publishKey, out int reportId) => _reportIdByPublishKey.TryGetValue(publishKey, out reportId);

    public bool TryGetByTimelineKey(string timelineKey, out int reportId) => _reportIdByTimelineKey.TryGetValue(timelineKey, out reportId);

    public void Set(string timelineKey, string publishKey, int reportId)
    {
        _reportIdByPublishKey[publishKey] = reportId;
        _reportIdByTimelineKey[timelineKey] = reportId;
    }

    public void Remove(string timelineKey, string publishKey)
    {
        _reportIdByPublishKey.TryRemove(publishKey, out _);
        _reportIdByTimelineKey.TryRemove(timelineKey, out _);
    }

    public void Clear()
    {
        _reportIdByPublishKey.Clear();
        _reportIdByTimelineKey.Clear();
    }
}
