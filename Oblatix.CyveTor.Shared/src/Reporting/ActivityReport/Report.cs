namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// The state of one timeline's report: which timeline it is for and up to which change of the
/// timeline's change log it has taken in (SubscriptionPosition).
/// </summary>
public class Report
{
    public int ReportId { get; set; }
    public string TimelineKey { get; set; } = string.Empty;
    public string PublishKey { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public RandomSequence SubscriptionPosition { get; set; } = RandomSequence.Zero;
    public DateTime UpdatedUtcTime { get; set; }
}
