namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities, with their groups and group lists, from the timelines' activity reports.
/// </summary>
public interface IActivityReader
{
    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, CancellationToken cancellationToken = default);

    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken = default) =>
        GetAsync(query, GetActivitiesOptions.Default, cancellationToken);

    Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CreateActivityBatchOptions options, CancellationToken cancellationToken = default);

    Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken = default) =>
        GetBatchAsync(query, CreateActivityBatchOptions.Default, cancellationToken);

    Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken = default);
}
