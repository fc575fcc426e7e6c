namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Progress of an activity search: the day being searched, or an activity that matched.
/// </summary>
public abstract record ActivitySearchProgress
{
    private ActivitySearchProgress()
    {
    }

    public sealed record DateActivitySearchProgress(DateOnly Date) : ActivitySearchProgress;

    public sealed record MatchedActivityActivitySearchProgress(ActivityReportActivity Activity) : ActivitySearchProgress;
}
