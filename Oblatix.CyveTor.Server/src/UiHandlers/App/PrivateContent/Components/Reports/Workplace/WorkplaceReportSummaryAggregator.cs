/*
 * Accumulates per-day location times in seconds and counts the contributing days, exposing raw
 * second totals for calculations and minute values for display. Call Add for each day, then read
 * the properties.
 */
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public class WorkplaceReportSummaryAggregator
{
    private TimeSpanSeconds _activeTimeRange;

    public TimeSpanSeconds ProductiveTimeRangeForCalc { get; private set; }
    public TimeSpanSeconds UnproductiveTimeRangeForCalc { get; private set; }

    public TimeSpanMinutes ActiveTimeRangeDisplay => ToTimeSpanMinutes(_activeTimeRange);
    public TimeSpanMinutes ProductiveTimeRangeDisplay => ToTimeSpanMinutes(ProductiveTimeRangeForCalc);
    public TimeSpanMinutes UnproductiveTimeRangeDisplay => ToTimeSpanMinutes(UnproductiveTimeRangeForCalc);

    public int DayCount { get; private set; }

    public void Add(DayWorkplaceLocationSummary daySummary)
    {
        // Null days are skipped and do not increase DayCount.
        if (daySummary == null)
            return;

        _activeTimeRange += daySummary.ActiveTime;
        ProductiveTimeRangeForCalc += daySummary.ProductiveTime;
        UnproductiveTimeRangeForCalc += daySummary.UnproductiveTime;
        DayCount++;
    }


    private TimeSpanMinutes ToTimeSpanMinutes(TimeSpanSeconds time)
    {
        var totalSeconds = (long)time;
        // Any positive time under a minute displays as 1 minute instead of 0, so 45 seconds
        // becomes 1; other values use the TimeSpanMinutes cast.
        if (totalSeconds > 0 && totalSeconds < 60)
            return new TimeSpanMinutes(1);

        return (TimeSpanMinutes)time;
    }
}
