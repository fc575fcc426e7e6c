/*
 * The same caching wrapper as for external sources, built around LocalActivityReader, whose
 * GetActivitiesAsync becomes the loader. Each call passes timeline, range, cache id and token
 * through.
 */
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

public class LocalActivityReaderWithCaching
{
    private readonly ActivityReaderWithCaching<ActivityReportActivity[]> _reader;

    public LocalActivityReaderWithCaching(LocalActivityReader localActivityReader)
    {
        _reader = new ActivityReaderWithCaching<ActivityReportActivity[]>(localActivityReader.GetActivitiesAsync);
    }

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId, CancellationToken cancellationToken = default)
    {
        // Awaiting only unwraps the task; the array and any exception come straight from the
        // caching reader.
        var activities = await _reader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken);
        return activities;
    }
}
