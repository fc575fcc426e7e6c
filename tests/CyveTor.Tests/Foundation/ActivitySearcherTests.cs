using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Searching;
using Xunit;

namespace CyveTor.Tests.Foundation;

public class ActivitySearcherTests
{
    private sealed class Reader(params ActivityReportActivity[] activities) : IActivityReader
    {
        public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var general = (GetActivitiesQuery.General)query;
            foreach (var a in activities.Where(a => a.EndTime.DateTime > general.FromTime && a.StartTime.DateTime < general.ToTime)
                         .Where(a => options.Filter?.Invoke(a) ?? true)
                         .OrderByDescending(a => a.StartTime))
            {
                await Task.Yield();
                yield return a;
            }
        }

        public Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CreateActivityBatchOptions options, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private static ActivityReportActivity Activity(int id, string name, int day, int fromHour, int toHour) => new()
    {
        ActivityId = id,
        Name = name,
        StartTime = new DateTimeOffset(2024, 5, day, 0, 0, 0, TimeSpan.Zero).AddHours(fromHour),
        EndTime = new DateTimeOffset(2024, 5, day, 0, 0, 0, TimeSpan.Zero).AddHours(toHour),
    };

    [Fact]
    public async Task SearchGoesDayByDayNewestFirstAndGivesAnOvernightMatchOnce()
    {
        var searcher = new ActivitySearcher(new Reader(
            Activity(1, "Project A", 6, 9, 10),
            Activity(2, "Project B", 6, 11, 12),
            Activity(3, "Project A", 6, 23, 25),
            Activity(4, "Project A", 7, 8, 9)), new MTGrammarWrapper());

        var progress = await searcher.SearchWithProgressAsync(
            new ActivitySearcherQuery(["t"], new DateTime(2024, 5, 6), new DateTime(2024, 5, 8), "#\"A$\"")).ToArrayAsync();

        Assert.Equal(
            ["2024-05-07", "4", "2024-05-06", "3", "1"],
            progress.Select(p => p switch
            {
                ActivitySearchProgress.DateActivitySearchProgress d => d.Date.ToString("yyyy-MM-dd"),
                ActivitySearchProgress.MatchedActivityActivitySearchProgress m => m.Activity.ActivityId.ToString(),
                _ => "?",
            }));
    }
}
