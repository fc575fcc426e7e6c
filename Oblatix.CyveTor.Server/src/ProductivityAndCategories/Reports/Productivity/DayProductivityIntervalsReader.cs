/*
 * Streams per-day productivity intervals for one user over a date range. One settings snapshot
 * supplies the day start shift, and that same shift is passed both to the activity query and to
 * each day's interval join. All activities are loaded into memory before anything is yielded. They
 * are then grouped by date in ascending order, giving one record per date that has activities;
 * dates without activities are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public class DayProductivityIntervalsReader
{
    private readonly ProductivityAndCategoriesActivityReader _productivityAndCategoriesActivityReader;
    private readonly GlobalAppSettings _appSettings;

    public DayProductivityIntervalsReader
    (ProductivityAndCategoriesActivityReader productivityAndCategoriesActivityReader,
        GlobalAppSettings appSettings)
    {
        _productivityAndCategoriesActivityReader = productivityAndCategoriesActivityReader;
        _appSettings = appSettings;
    }

    public async IAsyncEnumerable<DayProductivityIntervals> GetAsync
    (int userId, DateOnly from, DateOnly to,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reading the shift once keeps fetching and joining consistent even if settings change
        // during enumeration.
        var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();
        var activities = await _productivityAndCategoriesActivityReader
            .GetProductivityActivitiesAsync(userId, from, to, dayStartShift, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        if (!activities.Any())
            yield break;

        foreach (var day in activities.OrderBy(a => a.Date).GroupBy(a => a.Date)
                     .Select(g => DayProductivityIntervals.Create(g.Key, g, dayStartShift)))
            yield return day;
    }
}
