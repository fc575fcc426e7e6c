namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>
/// Display order for a single timeline; null leaves it unordered.
/// </summary>
public record TimelineViewProperties(int? DisplayOrder)
{
    /// <summary>
    /// Returned when no registered rule matches.
    /// </summary>
    public static TimelineViewProperties Default = new((int?)null);
}
