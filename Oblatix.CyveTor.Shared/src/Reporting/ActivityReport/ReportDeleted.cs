namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// Published when a timeline's report is deleted (for example to be rebuilt).
/// </summary>
public record ReportDeleted(int ReportId, string PublishKey);
