using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries.FirstLastActiveTime;

/// <summary>The first and last activity times (local) over all reports; null without activity.</summary>
public record FirstLastActiveTimeResult(DateTime? FirstActiveTime, DateTime? LastActiveTime);

public class FirstLastActiveTimeReport
{
    private readonly IActivityReportDatabase _database;

    public FirstLastActiveTimeReport(IActivityReportDatabase database)
    {
        _database = database;
    }

    public async Task<FirstLastActiveTimeResult> GetAsync(CancellationToken cancellationToken)
    {
        var reports = await _database.GetReportsAsync(cancellationToken).ConfigureAwait(false);
        var summaries = await _database.GetTimelineActivitySummaries(reports.Select(r => r.PublishKey).ToArray(), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return summaries.Length == 0
            ? new FirstLastActiveTimeResult(null, null)
            : new FirstLastActiveTimeResult(summaries.Min(s => s.FirstActivityStartTime), summaries.Max(s => s.LastActivityEndTime));
    }
}
