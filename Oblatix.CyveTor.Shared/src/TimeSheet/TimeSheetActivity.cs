using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// One tagged activity as a timesheet row source: its tag combination (DisplayName), time, notes,
/// user, device (Source) and tag labels.
/// </summary>
public class TimeSheetActivity : IParsableActivity
{
    public string DisplayName { get; set; } = string.Empty;

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }

    public DayStartShift DayStartShift { get; set; }

    public string? Notes { get; set; }

    public string? User { get; set; }

    public string? Source { get; set; }

    public string[] Labels { get; set; } = [];

    /// <summary>
    /// Splits the activity at each day start (midnight moved by the day start shift, in the
    /// activity's own offset), so every piece lies in one day. An activity within one day comes
    /// back as it is.
    /// </summary>
    public IEnumerable<TimeSheetActivity> GetActivitySplitByDays(DayStartShift dayStartShift)
    {
        var shift = TimeSpan.FromHours(dayStartShift.Hours);
        var start = StartTime;
        while (start < EndTime)
        {
            var dayStart = new DateTimeOffset(start.Subtract(shift).Date, start.Offset).Add(shift);
            var nextDayStart = dayStart.AddDays(1);
            var end = EndTime < nextDayStart ? EndTime : nextDayStart;

            yield return CopyWith(start, end);
            start = end;
        }
    }

    private TimeSheetActivity CopyWith(DateTimeOffset start, DateTimeOffset end) => new()
    {
        DisplayName = DisplayName,
        StartTime = start,
        EndTime = end,
        DayStartShift = DayStartShift,
        Notes = Notes,
        User = User,
        Source = Source,
        Labels = Labels,
    };
}
