using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// What the report classes share: the activity report database and the common queries.
/// </summary>
public abstract class ReportQueryBase
{
    protected ReportQueryBase(IActivityReportDatabase database, CommonReportingQueries commonReportingQueries)
    {
        Database = database;
        CommonReportingQueries = commonReportingQueries;
    }

    protected IActivityReportDatabase Database { get; }

    protected CommonReportingQueries CommonReportingQueries { get; }

    protected static ReportGroupType GetGroupType(CommonReportQuery query) =>
        query.GroupType ?? query.GroupTypes.FirstOrDefault();

    /// <summary>
    /// Group keys as common ids of the group type: group lists for tag lists, groups otherwise.
    /// Keys without a common group are left out.
    /// </summary>
    protected async Task<int[]> GetCommonIdsAsync(ReportGroupType groupType, IEnumerable<string> keys, CancellationToken cancellationToken)
    {
        var ids = await Database.GetCommonGroupIdsAsync(groupType, keys.Select(ReportHelper.CreateKeyHash), cancellationToken).ConfigureAwait(false);
        return ids.Values.Distinct().ToArray();
    }

    /// <summary>Names of common groups (or group lists for tag lists) by common id.</summary>
    protected async Task<Dictionary<int, (string Key, string Name, string? Color, string? IconHash, bool IsBillable)>> GetCommonGroupInfoAsync(
        ReportGroupType groupType, IEnumerable<int> commonIds, CancellationToken cancellationToken)
    {
        var ids = commonIds.Distinct().ToArray();
        if (ids.Length == 0)
            return new();

        if (groupType == ReportGroupType.Tags)
        {
            var lists = await Database.GetCommonGroupListsAsync(ids, cancellationToken).ConfigureAwait(false);
            return lists.ToDictionary(l => l.CommonId, l => (l.Key, l.Name ?? l.Key, l.Color, (string?)null, l.IsBillable));
        }

        var groups = await Database.GetCommonGroupsAsync(ids, cancellationToken).ConfigureAwait(false);
        return groups.ToDictionary(g => g.CommonId, g => (g.Key, g.Name ?? g.Key, g.Color, g.IconHash, g.IsBillable));
    }
}
