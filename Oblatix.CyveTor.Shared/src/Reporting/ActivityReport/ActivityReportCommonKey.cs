namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// What identifies a common group across reports: its report group type and the hash of its key.
/// </summary>
public record ActivityReportCommonKey(byte GroupType, string GroupKeyHash);
