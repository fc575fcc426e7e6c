using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// Common group ids by report group type and key hash, kept for the life of the process (a common
/// id never changes once given).
/// </summary>
public class SqlActivityReportCache
{
    private readonly ConcurrentDictionary<(byte ReportGroupType, string KeyHash), int> _commonGroupIds = new();
    private readonly ConcurrentDictionary<(byte ReportGroupType, string KeyHash), int> _commonGroupListIds = new();

    public bool TryGetCommonGroupId(byte reportGroupType, string keyHash, out int commonId) =>
        _commonGroupIds.TryGetValue((reportGroupType, keyHash), out commonId);

    public void SetCommonGroupId(byte reportGroupType, string keyHash, int commonId) =>
        _commonGroupIds[(reportGroupType, keyHash)] = commonId;

    public bool TryGetCommonGroupListId(byte reportGroupType, string keyHash, out int commonId) =>
        _commonGroupListIds.TryGetValue((reportGroupType, keyHash), out commonId);

    public void SetCommonGroupListId(byte reportGroupType, string keyHash, int commonId) =>
        _commonGroupListIds[(reportGroupType, keyHash)] = commonId;

    public void Clear()
    {
        _commonGroupIds.Clear();
        _commonGroupListIds.Clear();
    }
}
