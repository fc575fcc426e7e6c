namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Reads the entities of the timelines' reports: timelines, groups, group lists and folders.
/// </summary>
public interface IEntityReportDatabase
{
    Task<ReportTimeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>The group lists of one timeline's report with the given keys.</summary>
    Task<ReportGroupList[]> GetGroupListsAsync(string publishKey, string[] keys, CancellationToken cancellationToken);

    /// <summary>The groups of one timeline's report with the given ids.</summary>
    Task<ReportGroup[]> GetGroupsAsync(string publishKey, int[] groupIds, CancellationToken cancellationToken);

    /// <summary>The report's group id for a common group id, or null when the report has no such group.</summary>
    Task<int?> GetGroupIdAsync(string publishKey, int commonId, CancellationToken cancellationToken);

    /// <summary>The report's group list id for a common group list id, or null.</summary>
    Task<int?> GetGroupListIdAsync(string publishKey, int commonId, CancellationToken cancellationToken);

    /// <summary>
    /// The operating system of the environments the common groups were seen in, one item per
    /// common id (one of them when there are several; none when unknown).
    /// </summary>
    IAsyncEnumerable<CommonGroupOperatingSystem> GetCommonGroupsOperatingSystemsAsync(int[] commonGroupIds, CancellationToken cancellationToken);
}

public record CommonGroupOperatingSystem(int CommonGroupId, string OperatingSystem);
