namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// A timeline as its report knows it (row of the Timeline table).
/// </summary>
public class ReportTimeline
{
    public int ReportId { get; set; }
    public string TimelineKey { get; set; } = string.Empty;
    public string PublishKey { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string SchemaName { get; set; } = string.Empty;
    public string? SchemaVersion { get; set; }
    public string? BaseSchemaName { get; set; }
    public string? BaseSchemaVersion { get; set; }
    public int OwnerId { get; set; }
    public string EnvironmentId { get; set; } = string.Empty;
    public Dictionary<string, object?>? Other { get; set; }
}
