namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A common group with its total time over all reports (or those of one owner).
/// </summary>
public record TopGroup(
    int CommonId,
    ReportGroupType ReportGroupType,
    string Key,
    string? Name,
    string? Color,
    bool HasIcon,
    Time.TimeSpanSeconds TotalTime);
