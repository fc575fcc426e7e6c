/*
 * Builds per-day workplace summaries by pairing each day's office and remote intervals with that
 * day's productivity intervals, or with none when days are selected by a timeline filter. Both
 * public readers first load their intervals fully into date-keyed dictionaries, then pass them to
 * the private Get. Get emits one summary per date that has workplace intervals, applying the
 * settings' day-start shift.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.Workplaces;

public class DayWorkplaceSummaryReader(
    DayProductivityIntervalsReader dayProductivityIntervalsReader,
    DayWorkplaceIntervalsReader dayWorkplaceIntervalsReader,
    GlobalAppSettings globalAppSettings)
{
    private readonly DayProductivityIntervalsReader _dayProductivityIntervalsReader = dayProductivityIntervalsReader;
    private readonly DayWorkplaceIntervalsReader _dayWorkplaceIntervalsReader = dayWorkplaceIntervalsReader;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public async IAsyncEnumerable<DayWorkplaceSummary> GetAsync(
        int userId,
        DateOnly from,
        DateOnly to,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(DayWorkplaceSummaryReader) + "." + nameof(GetAsync));

        // Buffered fully so days can be looked up by date; ToDictionary throws if the reader
        // yields two entries for the same date.
        var productivityIntervals = (await _dayProductivityIntervalsReader.GetAsync(userId, from, to, cancellationToken).ToArrayAsync(cancellationToken))
            .ToDictionary(pi => pi.Date);

        var workplaceIntervals = (await _dayWorkplaceIntervalsReader.GetAsync(userId, from, to, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(wi => wi.Date);

        foreach (var entry in Get(productivityIntervals, workplaceIntervals))
        {
            yield return entry;
        }
    }

    public async IAsyncEnumerable<DayWorkplaceSummary> GetAsync(
        Func<Timeline, bool> timelineFilter,
        DateOnly from,
        DateOnly to,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task(nameof(DayWorkplaceSummaryReader) + "." + nameof(GetAsync) + "(timelineFilter)");

        // Several matching timelines can yield entries for the same date, so entries are grouped
        // by date and their intervals concatenated; for example, one day's entries with 1 and 2
        // office intervals merge into one with 3.
        var workplaceIntervals = (await _dayWorkplaceIntervalsReader.GetAsync(timelineFilter, from, to, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false))
            .GroupBy(wi => wi.Date)
            .Select(g => new DayWorkplaceIntervals(
                g.Key,
                [.. g.SelectMany(x => x.OfficeIntervals)],
                [.. g.SelectMany(x => x.RemoteIntervals)]))
            .ToDictionary(wi => wi.Date);

        foreach (var entry in Get(null, workplaceIntervals))
        {
            yield return entry;
        }
    }

    private IEnumerable<DayWorkplaceSummary> Get(
        IReadOnlyDictionary<DateOnly, DayProductivityIntervals>? productivityIntervals,
        IReadOnlyDictionary<DateOnly, DayWorkplaceIntervals> workplaceIntervals)
    {
        // Read once, so every summary in one enumeration uses the same shift.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Only days with workplace intervals produce a summary; a day lacking productivity data
        // gets null productivity.
        foreach (var date in workplaceIntervals.Keys.Distinct())
        {
            var intervals = workplaceIntervals[date];
            var productivity = productivityIntervals?.GetValueOrDefault(date);
            yield return DayWorkplaceSummary.Create(intervals, productivity, dayStartShift);
        }
    }
}
